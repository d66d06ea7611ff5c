using Microsoft.Win32;

namespace Errors
{
    public class RegErrorHandler : IErrorHandler
    {
        string keyPath, valueName;

        // path: the key under HKLM\SOFTWARE, then the name of the value, e.g. "...\ActLogs\<Component>\Universal\DT_INST"
        public RegErrorHandler(string path)
        {
            // path must contain a backslash. For "A\B\C" the key is SOFTWARE\A\B and the value
            // name is C.
            int last = path.LastIndexOf('\\');
            keyPath = @"SOFTWARE\" + path.Substring(0, last);
            valueName = path.Substring(last + 1);
        }

        public void HandleError(string message)
        {
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(keyPath))
            {
                // Each call overwrites the value, so it holds only the last message.
                key.SetValue(valueName, message);
            }
        }
    }
}
