// Stand-in for the outside sync component that WinNewRRS finds by its ProgID: the cloud sign-in,
// backup and download are not rebuilt. Each call is written on standard output, so that a run
// shows what the program sent, and starts a short job in the background; getState answers "1"
// while the job runs and "0" once it has ended.
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;

namespace SyncRRS_New
{
    [ComVisible(true)]
    [ProgId("SyncNewRRSExe.class")]
    public class SyncNewRRSExe
    {
        private Task job = Task.CompletedTask;

        public void login(string user, string password, string app) => Start("login", user, password, app);

        public void Backup(string user, string password, string path) => Start("Backup", user, password, path);

        public void Restore(string path) => Start("Restore", path);

        public string getState() => job.IsCompleted ? "0" : "1";

        private void Start(string call, params string[] arguments)
        {
            Console.WriteLine(call + "(" + string.Join(", ", arguments.Select(argument => "\"" + argument + "\"")) + ")");
            job = Task.Delay(1000);
        }
    }
}
