/*
 * Shows life-support warnings one at a time and pauses the game while the window is up. A warning
 * that arrives while the window is displayed is queued, and the title shows how many are waiting.
 * Each button acts on the vessel of the warning currently shown, then shows the next queued
 * warning. When none remain, it unpauses and hides the window. The switch button unpauses and
 * changes the active vessel at once, even if more warnings follow.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityGUIFramework;
using UnityGUIFramework.Controls;

namespace LifeSupport.UI
{
    public class LifeSupportNotificationGUI : GUIWindow
    {
        private LabelControl _lblWarningText;
        private ButtonControl _btnSwitchToVessel;
        private ButtonControl _btnKillWarp;
        private ButtonControl _btnIgnore;

        private Vessel _vessel;
        /// <summary>
        /// Holds warnings that arrive while one is already displayed, in arrival order.
        /// </summary>
        private readonly Queue<NotificationMessage> _notificationMessages = new Queue<NotificationMessage>();

        private string _baseTitle;

        public LifeSupportNotificationGUI(string title, GUIFramework framework)
            : base(title, framework, typeof(LifeSupportNotificationGUI), "Notification.xml")
        {
            // The button controls are used right after the base constructor, which is given the
            // Notification.xml layout, so they must be set by then.
            _btnSwitchToVessel.ButtonPressed += BtnSwitchToVesselOnButtonPressed;
            _btnKillWarp.ButtonPressed += BtnKillWarpOnButtonPressed;
            _btnIgnore.ButtonPressed += BtnIgnoreOnButtonPressed;

            _baseTitle = title;
        }

        private void BtnKillWarpOnButtonPressed()
        {
            // Sets the warp rate to zero first; the game stays paused while more queued warnings
            // remain.
            TimeWarp.SetRate(0, true);

            if (DisplayNextQueuedNotification() == false)
            {
                FlightDriver.SetPause(false);
                Hide();
            }
        }

        private void BtnSwitchToVesselOnButtonPressed()
        {
            TimeWarp.SetRate(0, true);
            FlightDriver.SetPause(false);
            FlightGlobals.ForceSetActiveVessel(_vessel);
            if (DisplayNextQueuedNotification() == false)
            {
                Hide();
            }
        }

        private void BtnIgnoreOnButtonPressed()
        {
            if (DisplayNextQueuedNotification() == false)
            {
                FlightDriver.SetPause(false);
                Hide();
            }
        }

        public void ShowForVessel(Vessel vessel, string message, bool isFinal = false)
        {
            Title = _baseTitle;

            // While a warning is already displayed, the new one is queued and the title counts the
            // waiting ones, for example " (2 more notifications)".
            if (RenderEnabled)
            {
                _notificationMessages.Enqueue(new NotificationMessage(vessel, message, isFinal));
                Title = Title + string.Format(" ({0} more notification{1})", _notificationMessages.Count, _notificationMessages.Count > 1 ? "s" : string.Empty);
                return;
            }

            StartPostDisplay(1);

            // Displaying a first warning pauses the game; the pause is only lifted by a button
            // once the queue is empty, or at once by the switch button.
            FlightDriver.SetPause(true);
            UpdateUI(vessel, message, isFinal);
        }

        private void UpdateUI(Vessel vessel, string message, bool isFinal)
        {
            _vessel = vessel;

            // Switching is disabled when the warned vessel is already the active one; final
            // warnings show in red and others in yellow.
            _btnSwitchToVessel.Enabled = _vessel != FlightGlobals.ActiveVessel;
            _lblWarningText.Text = message;
            _lblWarningText.TextColor = isFinal ? Color.red : Color.yellow;
        }

        private bool DisplayNextQueuedNotification()
        {
            // Returns false on an empty queue, which the button handlers take as the signal to
            // unpause and hide.
            if (_notificationMessages.Count == 0)
            {
                return false;
            }

            var message = _notificationMessages.Dequeue();
            UpdateUI(message.Vessel, message.Message, message.IsFinal);

            // The title is reset and the count is added back only while more warnings are still
            // waiting.
            Title = _baseTitle;

            if (_notificationMessages.Count > 0)
            {
                Title = Title + string.Format(" ({0} more notification{1})", _notificationMessages.Count, _notificationMessages.Count > 1 ? "s" : string.Empty);
            }

            return true;
        }

        public void Hide()
        {
            // Ending the display is skipped when the window is not being rendered.
            if (RenderEnabled)
            {
                EndPostDisplay();
            }
        }

        private sealed class NotificationMessage
        {
            public NotificationMessage(Vessel vessel, string message, bool isFinal)
            {
                Vessel = vessel;
                Message = message;
                IsFinal = isFinal;
            }

            public Vessel Vessel { get; private set; }
            public string Message { get; private set; }
            public bool IsFinal { get; private set; }
        }
    }
}
