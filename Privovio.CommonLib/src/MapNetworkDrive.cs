/*
 * Maps a network share to a local drive letter as a persistent mapping, without prompting for or
 * saving credentials, and returns an empty string on success or the exception message on failure.
 */
using System;

namespace Privovio.CommonLib
{
    public class MapNetworkDrive
    {
        public string Mapping(string drive, string address, string user, string pass)
        {
            string result = "";
            NetworkDrive networkDrive = new NetworkDrive();
            try
            {
                networkDrive.Force = false;
                networkDrive.Persistent = true;
                networkDrive.LocalDrive = drive;
                networkDrive.PromptForCredentials = false;
                networkDrive.ShareName = address;
                networkDrive.SaveCredentials = false;
                // Both empty maps with no credentials, an empty user alone passes just the
                // password, and anything else passes both; a null user or password counts as
                // non-empty here.
                if (user == "" && pass == "")
                {
                    networkDrive.MapDrive();
                }
                else if (user == "")
                {
                    networkDrive.MapDrive(pass);
                }
                else
                {
                    networkDrive.MapDrive(user, pass);
                }
                return "";
            }
            catch (Exception ex)
            {
                result = ex.Message;
            }
            return result;
        }
    }
}
