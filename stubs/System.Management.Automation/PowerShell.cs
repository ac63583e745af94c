// Stand-in for PowerShell (System.Management.Automation) off Windows. It is not PowerShell: it runs
// the one script form the updater uses,
//   Get-AppxPackage -AllUsers | where {$_.Name -Match 'pattern'}
// against $STUB_MACHINE/appx.txt (installed package names, one a line). Without that file
// Get-AppxPackage does not exist, as on an old Windows, and Invoke throws.
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace System.Management.Automation
{
    public class PSObject
    {
        public PSObject(object obj)
        {
            BaseObject = obj;
        }

        public object BaseObject { get; private set; }

        public override string ToString() => BaseObject?.ToString();
    }

    public sealed class PowerShell : IDisposable
    {
        private static readonly Regex AppxQuery = new Regex(
            @"^\s*Get-AppxPackage\s+-AllUsers\s*\|\s*where\s*\{\s*\$_\.Name\s+-Match\s+'([^']*)'\s*\}\s*$", RegexOptions.IgnoreCase);

        private string _script;

        private PowerShell() { }

        public static PowerShell Create() => new PowerShell();

        public PowerShell AddScript(string script)
        {
            _script = script;
            return this;
        }

        public Collection<PSObject> Invoke()
        {
            var m = AppxQuery.Match(_script ?? "");
            var packages = Path.Combine(Environment.GetEnvironmentVariable("STUB_MACHINE") ?? ".", "appx.txt");
            if (!m.Success || !File.Exists(packages))
                throw new InvalidOperationException("The term '" + (_script ?? "").Trim().Split(' ')[0] + "' is not recognized as the name of a cmdlet.");
            // -Match is a case-insensitive regular expression match.
            var pattern = new Regex(m.Groups[1].Value, RegexOptions.IgnoreCase);
            return new Collection<PSObject>(File.ReadAllLines(packages).Select(l => l.Trim())
                .Where(l => l.Length > 0 && pattern.IsMatch(l)).Select(l => new PSObject(l)).ToList());
        }

        public void Dispose()
        {
        }
    }
}
