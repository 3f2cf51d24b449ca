/*
 * An editor add-on that drives a helper window summarising the vessel's life support. On Start it
 * restores the window position and the toolbar toggle from the plugin configuration, then adds a
 * toolbar button, visible in the editor, that flips the toggle. Each OnGUI call walks the part
 * tree from the root pod and totals oxygen, every configured consumption resource and crew
 * capacity, then feeds the totals to the window. OnDestroy writes the position and toggle back to
 * the configuration.
 */
using System;
using System.Linq;
using LifeSupport.UI;
using RealTimeModules;
using UnityEngine;
using KSP.IO;
using Toolbar;
using UnityGUIFramework;

namespace LifeSupport
{
	[KSPAddon(KSPAddon.Startup.EditorAny, false)]
	public class LifeSupportEditorTools : MonoBehaviour
	{
		private EditorToolsGUI _window;
		private IButton _toolbarButton;

		/// <summary>
		/// The toggle is static and is read through the window's display delegate, so the window is
		/// drawn only while it is true.
		/// </summary>
		internal static bool IsGUIEnabledOnToolbar;


		public void Start()
		{
			DebugHelper.Debug("LifeSupportEditorTools::Start");

			_window = new EditorToolsGUI("ECLSS Helper", LifeSupportController.Framework);
			var config = PluginConfiguration.CreateForType<LifeSupportEditorTools>();
			config.load();
			_window.Left = float.Parse(config.GetValue<string>("windowLeft", "400"));
			_window.Top = float.Parse(config.GetValue<string>("windowTop", "40"));

			// Keeps the window on screen. A negative coordinate becomes 0. On a 1920-wide display,
			// any Left above 1920 - 350 = 1570 resets to 400. A Top beyond the height minus 150
			// resets to 40.
			if (_window.Left < 0) _window.Left = 0;
			if (_window.Left > Display.main.renderingWidth - 350) _window.Left = 400;
			if (_window.Top < 0) _window.Top = 0;
			if (_window.Top > Display.main.renderingHeight - 150) _window.Top = 40;

			IsGUIEnabledOnToolbar = bool.Parse(config.GetValue<string>("IsGUIEnabledOnToolbar", "True"));

			_toolbarButton = ToolbarManager.Instance.add("ECLSS", "flightScreen");
			_toolbarButton.Text = "ECLSS";
			_toolbarButton.ToolTip = "ECLSS";
			_toolbarButton.Visible = true;
			_toolbarButton.Enabled = true;
			_toolbarButton.TexturePath = "LifeSupport/Icons/ECLSS_logo3";
			_toolbarButton.Visibility = new GameScenesVisibility(GameScenes.EDITOR);
			_toolbarButton.OnClick += e => { ToolbarButtonOnOnClick(e); };


			_window.IsDisplayDelegate = () => IsGUIEnabledOnToolbar;
		}

		private void ToolbarButtonOnOnClick(ClickEvent clickEvent)
		{
			IsGUIEnabledOnToolbar = !IsGUIEnabledOnToolbar;
			if (IsGUIEnabledOnToolbar)
			{
				_window.EndPostDisplay();
			}
		}

		public void OnGUI()
		{
			// Without a root part there is nothing to total, so the window is neither updated nor
			// shown.
			if (EditorLogic.startPod != null)
			{
				double amount, capacity;
				// Oxygen is looked up through the vessel handler's definition, separately from the
				// consumption list.
				FindResource(EditorLogic.startPod, LifeSupportVesselHandler.OxygenResourceDefinition.id, out amount, out capacity);
				_window.UpdateResource("Oxygen", amount, capacity);

				for (int i = 0; i < LifeSupportController.Consumptions.Count; i++)
				{
					var consumption = LifeSupportController.Consumptions[i];
					FindResource(EditorLogic.startPod, consumption.ResourceDef.id, out amount, out capacity);
					_window.UpdateResource(consumption.Resource, amount, capacity);
				}

				int totalCrew = 0;
				// The closure adds each part's crew capacity to the running total, across the
				// whole tree.
				RecurseParts(EditorLogic.startPod, x => totalCrew += x.CrewCapacity);

				_window.CrewCount = totalCrew;

				_window.Show();
			}
		}

		/// <summary>
		/// Depth-first, pre-order: the action runs on a part before recursing into each of its
		/// children.
		/// </summary>
		private void RecurseParts(Part root, Action<Part> action)
		{
			action(root);
			foreach (var item in root.children)
			{
				RecurseParts(item, action);
			}
		}

		/// <summary>
		/// Sums the amount and maxAmount of every resource with this id across the subtree. Two
		/// tanks at 50/100 and 20/20 give an amount of 70 and a capacity of 120. If no part has the
		/// resource, both totals are 0.
		/// </summary>
		private void FindResource(Part part, int resourceId, out double amount, out double capacity)
		{
			double amt = 0;
			double cap = 0;
			RecurseParts(part, x =>
			                   	{
			                   		var res = x.Resources.GetAll(resourceId);
			                   		amt += res.Sum(b => b.amount);
			                   		cap += res.Sum(b => b.maxAmount);
			                   	}
				);
			amount = amt;
			capacity = cap;
		}

		public void OnDestroy()
		{
			DebugHelper.Debug("LifeSupportEditorTools::OnDestroy");

			PluginConfiguration config = KSP.IO.PluginConfiguration.CreateForType<LifeSupportEditorTools>();
			// Loading before setting keeps any other stored keys when the file is saved.
			config.load();
			config.SetValue("windowLeft", _window.Left.ToString());
			config.SetValue("windowTop", _window.Top.ToString());
			config.SetValue("IsGUIEnabledOnToolbar", IsGUIEnabledOnToolbar.ToString());

			config.save();

			_toolbarButton.Destroy();
		}
	}
}
