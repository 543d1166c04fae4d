using System.Security.Cryptography.X509Certificates;
using System.ServiceProcess;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows.Forms;

namespace AI_BUDDY
{
    /// <summary>
    /// Setup status values; Optional and Blocked are separate from Ok and Missing.
    /// </summary>
    internal enum SetupState
    {
        Ok,
        Missing,
        Unknown,
        Optional,
        Blocked,
    }
}
