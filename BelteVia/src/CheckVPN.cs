/*
 * Polls the VPN client for its connection state and mirrors each change into the main window.
 * checkVPNWithInterface sends a state query over OpenVPNController.client and keeps the static
 * reconnectingState flag between calls, so the connecting view appears once per reconnect and the
 * success button once when it ends. A reply that matches none of the listed states stops the VPN,
 * shows the disconnected view and clears OpenVPNController.VpnOn. checkVPNWithLogs instead scans
 * the client log for the interface-closing line.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows;

namespace BelteVia
{
    class CheckVPN
    {
        /// <summary>
        /// Set by the first RECONNECTING reply and cleared by the next CONNECTED reply, so repeated
        /// polls do not redraw the connecting view.
        /// </summary>
        public static bool reconnectingState = false;
        
        public static void checkVPNWithInterface()
        {
            OpenVPNController.client.WriteLine("state");
            string s = OpenVPNController.client.Read();
            Console.WriteLine(s);
            PrivatiseLog.Write("Current state is " + s);
            if (s.Contains("RECONNECTING") && !(reconnectingState))
            {
                PrivatiseLog.Write("reconnecting");
                reconnectingState = true;
                Application.Current.Dispatcher.Invoke(() =>
                {
                    MainWindow.AppWindow.OpenVPNConnectingGUI(false);
                });
            }
            // RECONNECTING contains CONNECTING, so a reconnect reply never reaches this branch;
            // only a reply that contains none of these names counts as a drop.
            if (!s.Contains("CONNECTED") && !s.Contains("CONNECTING") && !s.Contains("RESOLVE") && !s.Contains("TCP_CONNECT") && !s.Contains("ADD_ROUTES") && !s.Contains("ASSIGN_IP") && !s.Contains("AUTH") && !s.Contains("GET_CONFIG") && !s.Contains("WAIT"))
            {
                PrivatiseLog.Write("OpenVPN disconnected in CheckVPN");
                OpenVPNController.stopOpenVPN(false, false);
                PrivatiseLog.Write("OpenVPN disconnected: " + s);
                Application.Current.Dispatcher.Invoke(() =>    
                {
                    MainWindow.AppWindow.OpenVPNDisconnectedGUI();
                });
                OpenVPNController.VpnOn = false;
            }
            if (s.Contains("CONNECTED") && reconnectingState)
            {
                reconnectingState = false;
                Application.Current.Dispatcher.Invoke(() =>
                {
                    MainWindow.AppWindow.setMainButtonSuccess();
                });
            }
        }

        // Get state of OpenVPN through logs.
        public static bool checkVPNWithLogs()
        {
            try
            {
                // FileShare.ReadWrite lets the log be read while another process still has it open
                // for writing; a missing file throws and the catch returns false.
                using (FileStream stream = new FileStream(HelperFunctions.PrivatiseAppDirectory + "\\client.log", FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    using (StreamReader reader = new StreamReader(stream))
                    {
                        string contents = reader.ReadToEnd();
                        if (contents.Contains("Closing TUN/TAP interface"))
                        {
                            reader.Dispose();
                            return false;
                        }
                        reader.Dispose();
                        return true;
                    }
                }
            }
            catch (Exception ex)
            {
                PrivatiseLog.Write("Something went wrong in checkvpn logs function in CheckVPN.cs: " + ex);
                return false;
            }

        }
    }
}
