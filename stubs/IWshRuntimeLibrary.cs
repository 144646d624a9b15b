// Stand-in for Windows Script Host's shortcut object, a COM component that can't be referenced
// here. A binary .lnk writer would outgrow its one caller, so Save writes the shortcut's fields as
// name=value lines to its path.
using System.IO;

namespace IWshRuntimeLibrary
{
    public class WshShell
    {
        public object CreateShortcut(string path)
        {
            return new IWshShortcut(path);
        }
    }

    public class IWshShortcut
    {
        private readonly string path;

        public IWshShortcut(string path)
        {
            this.path = path;
        }

        public string TargetPath { get; set; }
        public string Arguments { get; set; }
        public string Description { get; set; }
        public string WorkingDirectory { get; set; }
        public string IconLocation { get; set; }
        public int WindowStyle { get; set; }

        public void Save()
        {
            File.WriteAllLines(path, new string[]
            {
                "TargetPath=" + TargetPath,
                "Arguments=" + Arguments,
                "Description=" + Description,
                "WorkingDirectory=" + WorkingDirectory,
                "IconLocation=" + IconLocation,
                "WindowStyle=" + WindowStyle
            });
        }
    }
}
