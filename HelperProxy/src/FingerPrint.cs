using System;
using System.Security.Cryptography;
using System.Text;

namespace Helper
{
    public static class FingerPrint
    {
        /// <summary>
        /// A stable id of this machine: a hash of its name, its processor count and its network
        /// adapter's address.
        /// </summary>
        public static string MachineId
        {
            get
            {
                string machine = string.Join("|", Environment.MachineName, Environment.ProcessorCount, Helper.GetMacAddress());
                using (var sha = SHA256.Create())
                {
                    return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(machine)), 0, 16).Replace("-", string.Empty);
                }
            }
        }
    }
}
