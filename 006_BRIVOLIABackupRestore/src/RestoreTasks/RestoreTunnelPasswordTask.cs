/*
 * Reads a tunnel client password from a legacy ini file in the backup and stores it as the
 * TNL_CLIENT_PASSWORD parameter when the task's action runs. RestoreFile only captures the value
 * and the action writes it, so the file must be parsed before the action runs.
 */
using _BRIVOLIA.Tasks;
using System;
using System.IO;
using System.Text;

namespace _BRIVOLIA.BackupRestore.RestoreTasks
{
    internal class RestoreTunnelPasswordTask : DependedTask, IFileListener
    {
        public RestoreTunnelPasswordTask(_brivoliaRestore owner, params BaseTask[] dependsOn) : base(owner, dependsOn)
        {
            Name = "Restoring tunnel password";
            Description = Name;
            HasProgress = false;
            SkipTask = () => owner.PhoneSystemCleanManager.GetBackupVersion() >= new Version("14.0.0.0");
            _action = (_) =>
            {
                if (!CanContinue)
                    return;

                // An empty value, or one equal to the literal excluded here, leaves the parameter
                // unchanged.
                if (!string.IsNullOrEmpty(_password) && _password != "abc")
                    owner.PhoneSystemRoot.SetParameter("TNL_CLIENT_PASSWORD", _password);
            };
        }

        private string _password;

        public bool IsMyFile(string name)
        {
            // Matches only an entry with exactly this name, which means one at the archive root.
            return name.Equals("BRIVOLIATunnel.ini", StringComparison.OrdinalIgnoreCase);
        }

        public void RestoreFile(string name, Stream content, ref bool leaveOpen)
        {
            leaveOpen = false;
            var lines = new StreamReader(content, Encoding.UTF8).ReadToEnd().Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
            bool onTargetSection = false;
            foreach (var line in lines)
            {
                var cline = line.Trim();

                if (cline.Equals("[123456]"))
                    onTargetSection = true;
                else if (cline.StartsWith('['))
                    onTargetSection = false;
                else if (onTargetSection)
                {
                    // Splitting at the first equal sign only, "Password=a=b" gives Password and
                    // a=b, and the join below keeps "a=b". The value keeps any space that follows
                    // the first equal sign.
                    var p = cline.Split('=', 2);
                    if (p.Length > 1 && p[0].Trim().Equals("Password", StringComparison.OrdinalIgnoreCase))
                    {
                        // the password could possibly contain an equal sign
                        _password = string.Join("=", p[1..]);
                        break;
                    }
                }
            }
        }

        public void Finish()
        {
        }
    }
}
