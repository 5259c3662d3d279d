/*
 * Watches WMI for USB controller devices being attached or detached, and hands a device string to
 * the handlers the caller supplies. AddWatcher stores both handlers in static fields, then starts
 * one watcher for creation events and one for deletion events of Win32_USBControllerDevice
 * instances. DeviceInfo turns each arriving event into the text after '=' in its Antecedent path,
 * with quotes removed, and passes it to the matching handler. All state is static, so a later
 * AddWatcher call replaces the stored handlers and watcher references. DelWatcher needs a prior
 * AddWatcher, because it calls Stop on both watchers directly.
 */
using System;
using System.Collections.Generic;
using System.Management;
using System.Runtime.ConstrainedExecution;
using System.Security.Cryptography;
using System.Security.Principal;

namespace RendaTia.MulTiCACore
{
    enum USBSTATE { Insert = 1, InsertOK = 2, Remove = 3, RemoveOK = 4 };
    static class KeyWatcher
    {
        private static ManagementEventWatcher InsertWatcher = null;
        private static ManagementEventWatcher RemoveWatcher = null;
        private static Dictionary<string, USBSTATE> DeviceStateList = new Dictionary<string, USBSTATE>();
        public delegate void InsertRemoveKeyEventHandler(String DeviceInfo);
        private static InsertRemoveKeyEventHandler InsertKeyEvent;
        private static InsertRemoveKeyEventHandler RemoveKeyEvent;

        public static void AddWatcher(InsertRemoveKeyEventHandler InsertKeyHandler, InsertRemoveKeyEventHandler RemoveKeyHandler, TimeSpan withinInterval)
        {
            InsertKeyEvent = InsertKeyHandler;
            RemoveKeyEvent = RemoveKeyHandler;
            ManagementScope scope = new ManagementScope("root\\CIMV2");
            // Requests the privileges held by the caller's token for this WMI connection.
            scope.Options.EnablePrivileges = true;

            // The interval becomes the query's WITHIN clause, which sets how often WMI polls for
            // new instances, so events can arrive up to that long after the device changes.
            WqlEventQuery InsertQuery = new WqlEventQuery("__InstanceCreationEvent", withinInterval, "TargetInstance isa 'Win32_USBControllerDevice'");
            InsertWatcher = new ManagementEventWatcher(scope, InsertQuery);
            InsertWatcher.EventArrived += new EventArrivedEventHandler(OnInsertUSB);
            InsertWatcher.Start();

            WqlEventQuery RemoveQuery = new WqlEventQuery("__InstanceDeletionEvent", withinInterval, "TargetInstance isa 'Win32_USBControllerDevice'");
            RemoveWatcher = new ManagementEventWatcher(scope, RemoveQuery);
            RemoveWatcher.EventArrived += new EventArrivedEventHandler(OnRemoveUSB);
            RemoveWatcher.Start();
        }

        public static void DelWatcher()
        {
            // Called before AddWatcher, or twice in a row, this throws a NullReferenceException
            // because the fields are null.
            InsertWatcher.Stop();
            InsertWatcher = null;
            RemoveWatcher.Stop();
            RemoveWatcher = null;
        }

        private static string DeviceInfo(EventArrivedEventArgs e)
        {
            ManagementBaseObject oe = e.NewEvent["TargetInstance"] as ManagementBaseObject;
            if (oe != null && oe.ClassPath.ClassName == "Win32_USBControllerDevice")
            {
                string info = oe["Antecedent"] as string;
                // Worked example: an Antecedent ending in DeviceID="ABC" becomes DeviceID=ABC once
                // quotes are stripped, and element 1 of the split is ABC.
                return info.Replace("\"", String.Empty).Split(new char[] { '=' })[1];
            }
            // Returns an empty string when the event carries no Win32_USBControllerDevice target,
            // and the handler is still called with it.
            return "";
        }

        static private void OnInsertUSB(object sender, EventArrivedEventArgs e)
        {
            if (InsertKeyEvent != null)
            {
                string Info = DeviceInfo(e);
                // The empty catch keeps handler exceptions from reaching the WMI event callback.
                try { InsertKeyEvent(Info); } catch { }
            }
        }

        static private void OnRemoveUSB(object sender, EventArrivedEventArgs e)
        {
            if (RemoveKeyEvent != null)
            {
                string Info = DeviceInfo(e);
                try { RemoveKeyEvent(Info); } catch { }
            }
        }
    }
}
