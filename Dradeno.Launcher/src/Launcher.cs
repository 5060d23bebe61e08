namespace Dradeno.Launcher
{
    public class Launcher
    {
        public Launcher() { }

        // Starts a new process without waiting for it to end.
        public void StartProcess(string filePath, string arguments)
        {
            using (System.Diagnostics.Process proc = new System.Diagnostics.Process())
            {
                proc.StartInfo.FileName = filePath;
                proc.StartInfo.WindowStyle = System.Diagnostics.ProcessWindowStyle.Normal;
                proc.StartInfo.Arguments = arguments;
                // Throws if the file cannot be started; the Process is not returned, and is
                // released once started, which leaves the program running.
                proc.Start();
            }
        }

        /// <summary>
        /// Passes filePath on unchanged, so a relative path resolves exactly as in StartProcess.
        /// </summary>
        public void StartProcessInSameDir(string filePath, string arguments)
        {
            StartProcess(filePath, arguments);
        }
    }
}
