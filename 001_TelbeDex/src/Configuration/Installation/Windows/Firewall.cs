using System;
using System.Diagnostics;
using CydaNia.Diagnostics;

namespace CydaNia.Configuration.Installation.Windows
{
    /// <summary>
    /// Opens and closes inbound firewall ports by running netsh.
    /// </summary>
    public class Firewall
    {
        /// <summary>
        /// Indexed by the integer value of enm_Firewall_Protocol; index 0 is an empty string.
        /// </summary>
        readonly String[] m_Protocol = new String[] { "", "TCP", "UDP", "All" };


        /// <summary>
        /// Method used to add port to the Exception List of Windows firewall, based on the 'Port Number', 'Protocol' & 'Name' given.
        /// </summary>
        /// <param name="iPort"> TCP/IP port number</param>
        /// <param name="protocol">Protocol to use </param>
        /// <param name="strName">Name of the port</param>
        public void AddPort2WindowsFirewall(int iPort, enm_Firewall_Protocol protocol, string strName)
        {
            Logging.Debug("Add firewall rule: " + strName + "for port=" + iPort.ToString());

            string cmd;

            //check os version for service pack & do the needful
            if (Environment.OSVersion.Version.Major >= 6)
            {
                // Vista or higher OS
                
                //add support for multiple inbound firewall rules in Windows 7 and above.
                if (CheckRuleExists(strName)) return;
                // On OS major version 6 and later, a rule is added only when no rule with this
                // name is found. A repeat call with the same name adds nothing, even if the port
                // or protocol differ.
                cmd = String.Format("advfirewall firewall add rule name=\"{0}\" dir=in action=allow protocol={1} localport={2}",
                    strName,
                    m_Protocol[(int)protocol],
                    iPort
                );
            }
            else
            {
                // XP & lower version of OS
                cmd = String.Format("firewall add portopening protocol={0} port={1} name=\"{2}\"",
                    m_Protocol[(int)protocol],
                    iPort,
                    strName
                );
            }
            this.ExecuteCmdOnCommandPrompt(cmd);
        }
        
        /// <summary>
        /// Method used to delete port from the Exception List of Windows firewall, based on the 'Port Number', 'Protocol.
        /// </summary>
        /// <param name="iPort"> TCP/IP port number</param>
        /// <param name="protocol">Protocol to use </param>
        /// <param name="strName">Name of the port</param>
        public void DeletePortFromWindowFirewall(int iPort, enm_Firewall_Protocol protocol, string strName)
        {
            Logging.Debug("Delete firewall rule: " + strName + "for port=" + iPort.ToString());

            string cmd;

            //check os version for service pack & do the needful
            if (Environment.OSVersion.Version.Major >= 6)
            {
                // Vista or higher OS
                cmd = String.Format("advfirewall firewall delete rule name=\"{0}\" protocol={1} localport={2}",
                    strName,
                    m_Protocol[(int)protocol],
                    iPort
                );
            }
            else
            {
                // XP & lower version of OS
                cmd = String.Format("firewall delete portopening protocol={0} port={1}",
                    m_Protocol[(int)protocol],
                    iPort
                );
            }

            this.ExecuteCmdOnCommandPrompt(cmd);
        }

        private bool CheckRuleExists(string strName)
        {
            string cmd = String.Format("advfirewall firewall show rule name=\"{0}\"", strName);

            // Substring search over the whole netsh output, so any occurrence of the name in the
            // text counts as an existing rule.
            return ExecuteCmdOnCommandPrompt(cmd).Contains(strName);
        }

        private string ExecuteCmdOnCommandPrompt(string strCmd)
        {
            using Process cmd = new Process 
            {
                StartInfo =
                {
                    FileName = "netsh",
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    // Can't use stdinput, as adf.msi executes netsh to configure firewall.
                    Arguments = strCmd
                }
            };

            // Runs without a shell and blocks until netsh closes its standard output. The exit
            // code and standard error are not examined.
            cmd.Start();

            return cmd.StandardOutput.ReadToEnd();

        }        
    }
}
