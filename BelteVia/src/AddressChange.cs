/*
 * Hooks CheckNetwork.checkNetworks to every network address change, with a flag that lets one
 * change event be skipped.
 */
using System;
using System.Net.NetworkInformation;

namespace BelteVia
{
    class AddressChange
    {
        /// <summary>
        /// One-shot: the next event is ignored and the flag cleared, so each setting skips a single
        /// event.
        /// </summary>
        public static bool dontRunHandler = false;
        public static void AddressListen()
        {

            try
            {
                // Removing first keeps at most one subscription of this callback when this method
                // runs again.
                NetworkChange.NetworkAddressChanged -= new NetworkAddressChangedEventHandler(AddressChangedCallback);
            }
            catch { }
            NetworkChange.NetworkAddressChanged += new NetworkAddressChangedEventHandler(AddressChangedCallback);
            Console.WriteLine("Listening for address changes. Press any key to exit.");
            // Blocks the calling thread until a console line is read.
            Console.ReadLine();

        }

        private static void AddressChangedCallback(object sender, EventArgs e)
        {
            if (dontRunHandler)
            {
                dontRunHandler = false;
                return;
            }
            NetworkInterface[] adapters = NetworkInterface.GetAllNetworkInterfaces();

            foreach (NetworkInterface adapter in adapters)
            {
                Console.WriteLine("   {0} is {1}", adapter.Name, adapter.OperationalStatus);
            }
            Console.WriteLine("check for trusted networks");


           
            CheckNetwork.checkNetworks();
            
            

        }


    }
}
