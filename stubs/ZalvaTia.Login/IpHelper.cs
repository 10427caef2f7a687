// Stand-in for ZalvaTia.Login's connection check, written for this project. It really connects,
// to the "host:port" of the setting InternetCheckAddress; without that setting there is no
// connection.
using System;
using System.Configuration;
using System.Net.Sockets;

namespace ZalvaTia.Login
{
    public static class IpHelper
    {
        public static bool IsConnectInternet()
        {
            string address = ConfigurationManager.AppSettings["InternetCheckAddress"];
            if (string.IsNullOrEmpty(address))
            {
                return false;
            }
            string[] parts = address.Split(':');
            try
            {
                using (TcpClient client = new TcpClient())
                {
                    return client.ConnectAsync(parts[0], int.Parse(parts[1])).Wait(3000) && client.Connected;
                }
            }
            catch (Exception)
            {
                return false;
            }
        }
    }

    public static class HttpHelper
    {
        public static bool IsConnectInternet()
        {
            return IpHelper.IsConnectInternet();
        }
    }
}
