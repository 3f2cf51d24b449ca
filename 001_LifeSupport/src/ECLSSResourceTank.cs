/*
 * A part module that hooks the editor attach event, but only when the part starts in the editor.
 * On attach, it gives the part 200 Oxygen and 20 Food, creating either resource if it is absent.
 * It then uses reflection to build a flight-style action window for the part. From that window it
 * reads the private item list and picks out the resource editor items.
 */
using System.Collections.Generic;
using System.Linq;

namespace LifeSupport
{
	public class ECLSSResourceTank : PartModule
	{
		#region Statics
		/// <summary>
		/// These reflection handles are resolved once for the type. One points to the non-public
		/// CreatePartUI method, the other to the window's non-public "list" field. Both are used in
		/// OnEditorAttach.
		/// </summary>
		private static readonly System.Reflection.MethodInfo CreatePartUiMethod;
		private static readonly System.Reflection.FieldInfo WindowActionsList;

		static ECLSSResourceTank()
		{
			CreatePartUiMethod =
				typeof (UIPartActionController).GetMethod("CreatePartUI",
				                                          System.Reflection.BindingFlags.NonPublic |
				                                          System.Reflection.BindingFlags.Instance);
			WindowActionsList = typeof (UIPartActionWindow).GetField("list",
			                                                         System.Reflection.BindingFlags.NonPublic |
			                                                         System.Reflection.BindingFlags.Instance);
		}

		#endregion

		private UIPartActionWindow _window;
	
		public override void OnStart(PartModule.StartState state)
		{
			base.OnStart(state);

			// In every scene other than the editor, the module returns before subscribing.
			if (state != StartState.Editor) {
				return;
			}

			UnityGUIFramework.DebugHelper.Debug("ECLSSResourceTank::OnStart");

			part.OnEditorAttach += OnEditorAttach;

		}

		private void OnEditorAttach()
		{
			UnityGUIFramework.DebugHelper.Debug("ECLSSResourceTank::OnEditorAttach");

			// A part attached again keeps the resources it already has.
			var oxyNode = SpaceCenterModule.CreateResourceConfigNode("Oxygen", 200, 200);
			var foodNode = SpaceCenterModule.CreateResourceConfigNode("Food", 20, 20);
			
			// The ?? operator reuses an existing resource and only adds one from the node when
			// none exists. Either way, the amount and capacity are then set to full.
			PartResource oxygen = part.Resources["Oxygen"] ?? part.AddResource(oxyNode);
			oxygen.maxAmount = 200;
			oxygen.amount = 200;
			PartResource food = part.Resources["Food"] ?? part.AddResource(foodNode);
			food.maxAmount = 20;
			food.amount = 20;

			// Calls the non-public method on the controller singleton, passing the part, the
			// Flight display type and the Flight scene. The result is cast to a window.
			_window = (UIPartActionWindow) CreatePartUiMethod.Invoke(UIPartActionController.Instance,
			                                                         new object[]
			                                                         {
				                                                         part, UIPartActionWindow.DisplayType.Flight,
				                                                         UI_Scene.Flight
			                                                         });
			UnityGUIFramework.DebugHelper.Debug("_window = {0}",_window != null);
			var list = (List<UIPartActionItem>)WindowActionsList.GetValue(_window);

			UnityGUIFramework.DebugHelper.Debug("list = {0}", list != null);
			if (list != null) {
				// The `as` cast maps each item that is not a resource editor to null. The next
				// line drops those nulls. Both steps run lazily, during the loop.
				var editorsOrNull = list.Select(uiPartActionItem => uiPartActionItem as UIPartActionResourceEditor);
				var resourceEditors = editorsOrNull.Where(resItem => resItem != null);
				
				foreach (var resItem in resourceEditors)
				{
				}
			}
		}

		public void OnDestroy()
		{
			UnityGUIFramework.DebugHelper.Debug("ECLSSResourceTank::OnDestroy");
			// Removing the handler is also harmless when OnStart returned early, because removing
			// a delegate that was never added changes nothing.
			part.OnEditorAttach -= OnEditorAttach;
		}
	}
}
