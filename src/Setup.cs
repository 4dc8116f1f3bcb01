/*
 * Installs a bundled application by reading a ZIP payload appended to the running executable and
 * unpacking it into a per-user local application data folder. It then writes a launcher batch file
 * and an uninstall script, creates a Start Menu shortcut, and registers a per-user uninstall
 * entry. Main reads the command-line switches: the silent switches suppress console output, and
 * /UNINSTALL sends control to DoUninstall, which removes the shortcut, the registry key and the
 * folder. Main returns exit code 0 on success and 1 when any step throws.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Text;

class Setup
{
    const string Product = "NIS2";
    /// <summary>
    /// Used only by the launcher's port-clearing loop and by the URL printed to the user; the
    /// server itself is started without it.
    /// </summary>
    const string Port = "4203";
    const string AppTitle = "NIS2 Workbench";
    /// <summary>
    /// ExtractAppendedZip expects these ASCII bytes directly before the 8-byte length at the very
    /// end of the executable.
    /// </summary>
    const string Marker = "AAIAUDIT_SFX_ZIP_V1";

    static int Main(string[] args)
    {
        bool silent = false;
        bool uninstall = false;
        // Switches match case-insensitively, and unknown arguments are ignored. A later argument
        // never clears a flag that an earlier one set.
        foreach (string a in args)
        {
            string u = a.ToUpperInvariant();
            if (u == "/S" || u == "/SILENT" || u == "/VERYSILENT" || u == "/Q") silent = true;
            if (u == "/UNINSTALL") uninstall = true;
        }

        string installRoot = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Sample Vendor", Product);

        // This returns before the install try block because DoUninstall catches and reports its
        // own errors.
        if (uninstall)
        {
            return DoUninstall(installRoot, silent);
        }

        try
        {
            if (!silent)
            {
                Console.WriteLine("Sample Vendor Setup");
                Console.WriteLine("Installing NIS2 Workbench ...");
            }

            // The payload is read before the old install is deleted, so a corrupt installer fails
            // without removing a working copy.
            byte[] zipBytes = ExtractAppendedZip();
            if (Directory.Exists(installRoot))
            {
                // A failed delete is ignored here. Any file left behind makes ExtractToDirectory
                // throw, and the outer catch then handles it.
                try { Directory.Delete(installRoot, true); } catch { }
            }
            Directory.CreateDirectory(installRoot);

            // The GUID in "N" format gives 32 hex digits with no hyphens, so runs at the same time
            // never share a temp file.
            string tmpZip = Path.Combine(Path.GetTempPath(), "dorvivio-" + Product + "-" + Guid.NewGuid().ToString("N") + ".zip");
            File.WriteAllBytes(tmpZip, zipBytes);
            try
            {
                ZipFile.ExtractToDirectory(tmpZip, installRoot);
            }
            finally
            {
                // The temp copy is removed whether or not extraction succeeded.
                try { File.Delete(tmpZip); } catch { }
            }

            string startBat = Path.Combine(installRoot, "start.bat");
            WriteStartBat(startBat, Port);
            WriteUninstallCmd(installRoot);
            CreateShortcut(installRoot);
            // The registry is written last so that its size estimate also counts start.bat and
            // uninstall.cmd.
            WriteUninstallRegistry(installRoot);

            if (!silent)
            {
                Console.WriteLine("Installed to: " + installRoot);
                Console.WriteLine("Start Menu: Sample Vendor\\" + AppTitle);
                Console.WriteLine("URL after start: http://localhost:" + Port);
                Console.WriteLine("Done.");
            }
            return 0;
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine("Setup failed: " + ex.Message);
            return 1;
        }
    }

    /// <summary>
    /// Expected layout is [executable][zip][19-byte marker][int64 zip length], so tailLen is 27.
    /// For a 1,000,000-byte file with zipLen 400,000, the zip starts at 1,000,000 − 27 − 400,000 =
    /// 599,973.
    /// </summary>
    static byte[] ExtractAppendedZip()
    {
        string exePath = System.Reflection.Assembly.GetEntryAssembly().Location;
        using (FileStream fs = File.OpenRead(exePath))
        {
            long fileLen = fs.Length;
            byte[] markerBytes = Encoding.ASCII.GetBytes(Marker);
            long tailLen = markerBytes.Length + 8;
            // At least one payload byte must come before the trailer.
            if (fileLen < tailLen + 1) throw new Exception("Corrupt installer");

            fs.Seek(fileLen - tailLen, SeekOrigin.Begin);
            byte[] m = new byte[markerBytes.Length];
            if (fs.Read(m, 0, m.Length) != m.Length) throw new Exception("Read marker failed");
            for (int i = 0; i < markerBytes.Length; i++)
                if (m[i] != markerBytes[i]) throw new Exception("Marker not found; corrupt Setup.exe");

            byte[] lenBuf = new byte[8];
            if (fs.Read(lenBuf, 0, 8) != 8) throw new Exception("Read size failed");
            // BitConverter reads in machine byte order, which is little-endian on Windows x86/x64.
            long zipLen = BitConverter.ToInt64(lenBuf, 0);
            if (zipLen < 1 || zipLen > fileLen) throw new Exception("Invalid zip length");

            long zipOffset = fileLen - tailLen - zipLen;
            // This catches a length that fits within the file but leaves no room for the trailer.
            if (zipOffset < 0) throw new Exception("Invalid zip offset");
            fs.Seek(zipOffset, SeekOrigin.Begin);
            byte[] buf = new byte[zipLen];
            int read = 0;
            // A single Read may return fewer bytes than asked for, so the loop keeps reading until
            // the buffer is full or the stream ends.
            while (read < buf.Length)
            {
                int n = fs.Read(buf, read, buf.Length - read);
                if (n <= 0) throw new Exception("Truncated zip payload");
                read += n;
            }
            // A ZIP file normally begins with a local file header whose signature starts with
            // "PK".
            if (buf.Length < 4 || buf[0] != 'P' || buf[1] != 'K') throw new Exception("Payload is not a ZIP");
            return buf;
        }
    }

    /// <summary>
    /// The launcher prefers the bundled runtime\node.exe and otherwise uses node from PATH. Before
    /// starting the server, it force-kills any process listening on the port.
    /// </summary>
    static void WriteStartBat(string path, string port)
    {
        StringBuilder sb = new StringBuilder();
        sb.AppendLine("@echo off");
        sb.AppendLine("cd /d \"%~dp0\"");
        sb.AppendLine("set \"NODE=\"");
        sb.AppendLine("if exist \"%~dp0runtime\\node.exe\" set \"NODE=%~dp0runtime\\node.exe\"");
        sb.AppendLine("if not defined NODE set \"NODE=node\"");
        // In netstat -ano output, token 5 is the PID. %% is batch-file escaping for a loop
        // variable, and ^| keeps the pipe inside the for command.
        sb.AppendLine("for /f \"tokens=5\" %%p in ('netstat -ano ^| findstr /R /C\":" + port + " .*LISTENING\"') do (");
        sb.AppendLine("  echo Stopping existing process %%p on port " + port + "...");
        sb.AppendLine("  taskkill /PID %%p /F >nul 2>&1");
        sb.AppendLine(")");
        sb.AppendLine("echo Starting " + Product + " at http://localhost:" + port);
        sb.AppendLine("\"%NODE%\" src\\server.js");
        File.WriteAllText(path, sb.ToString());
    }

    static void WriteUninstallCmd(string installRoot)
    {
        StringBuilder sb = new StringBuilder();
        sb.AppendLine("@echo off");
        sb.AppendLine("echo Uninstalling " + AppTitle + "...");
        // This does the same cleanup as DoUninstall. {PRODUCT} is replaced so the key name matches
        // WriteUninstallRegistry.
        sb.AppendLine("powershell -NoProfile -ExecutionPolicy Bypass -Command \"$s=[Environment]::GetFolderPath('Programs'); $p=Join-Path $s 'Sample Vendor\\" + AppTitle + ".lnk'; if(Test-Path $p){Remove-Item $p -Force}; Remove-Item 'HKCU:\\Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\SampleVendor-{PRODUCT}' -Recurse -Force -ErrorAction SilentlyContinue\"".Replace("{PRODUCT}", Product));
        // The script leaves its own folder first so that rd can remove the directory it was
        // started from.
        sb.AppendLine("cd /d \"%TEMP%\"");
        sb.AppendLine("rd /s /q \"" + installRoot + "\"");
        sb.AppendLine("echo Done.");
        File.WriteAllText(Path.Combine(installRoot, "uninstall.cmd"), sb.ToString());
    }

    static void CreateShortcut(string installRoot)
    {
        string programs = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "Sample Vendor");
        Directory.CreateDirectory(programs);
        string lnk = Path.Combine(programs, AppTitle + ".lnk");
        string bat = Path.Combine(installRoot, "start.bat");
        // Single quotes are doubled because PowerShell single-quoted literals escape a quote that
        // way.
        string ps =
            "$ws=New-Object -ComObject WScript.Shell; $s=$ws.CreateShortcut('" + lnk.Replace("'", "''") + "'); " +
            "$s.TargetPath='" + bat.Replace("'", "''") + "'; $s.WorkingDirectory='" + installRoot.Replace("'", "''") + "'; $s.WindowStyle=1; $s.Description='" + AppTitle.Replace("'", "''") + "'; $s.Save()";
        ProcessStartInfo psi = new ProcessStartInfo();
        psi.FileName = "powershell.exe";
        psi.Arguments = "-NoProfile -ExecutionPolicy Bypass -Command " + ps;
        psi.UseShellExecute = false;
        psi.CreateNoWindow = true;
        using (Process p = Process.Start(psi))
        {
            if (p != null)
            {
                // This waits up to 20 seconds. The exit code is not checked, so a failed shortcut
                // does not fail the install.
                p.WaitForExit(20000);
            }
        }
    }

    static void WriteUninstallRegistry(string installRoot)
    {
        // The key sits under HKCU, so no administrator rights are needed. DoUninstall and
        // uninstall.cmd delete this same path.
        string key = "Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\SampleVendor-" + Product;
        using (Microsoft.Win32.RegistryKey rk = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(key))
        {
            rk.SetValue("DisplayName", AppTitle);
            rk.SetValue("Publisher", "Sample Vendor");
            rk.SetValue("InstallLocation", installRoot);
            rk.SetValue("DisplayVersion", "2.0.0");
            // The path is quoted because the local application data path may contain spaces.
            rk.SetValue("UninstallString", "\"" + Path.Combine(installRoot, "uninstall.cmd") + "\"");
            rk.SetValue("NoModify", 1);
            rk.SetValue("NoRepair", 1);
            try
            {
                // Integer division rounds down to whole KB. The try makes the size value optional.
                long kb = DirSize(new DirectoryInfo(installRoot)) / 1024;
                // The value is clamped so it fits the 32-bit DWord the registry value uses.
                rk.SetValue("EstimatedSize", (int)Math.Min(int.MaxValue, kb), Microsoft.Win32.RegistryValueKind.DWord);
            }
            catch { }
        }
    }

    /// <summary>
    /// Recurses through subfolders. If listing throws, the directory keeps whatever it had summed
    /// before the exception.
    /// </summary>
    static long DirSize(DirectoryInfo d)
    {
        long total = 0;
        try
        {
            foreach (FileInfo f in d.GetFiles()) total += f.Length;
            foreach (DirectoryInfo sub in d.GetDirectories()) total += DirSize(sub);
        }
        catch { }
        return total;
    }

    /// <summary>
    /// Removes the shortcut, then the registry key, then the folder. The first failure skips the
    /// remaining steps and returns 1.
    /// </summary>
    static int DoUninstall(string installRoot, bool silent)
    {
        try
        {
            string programs = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "Sample Vendor");
            string lnk = Path.Combine(programs, AppTitle + ".lnk");
            if (File.Exists(lnk)) File.Delete(lnk);
            string key = "Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\SampleVendor-" + Product;
            // Passing false means a missing key is not an error.
            Microsoft.Win32.Registry.CurrentUser.DeleteSubKeyTree(key, false);
            if (Directory.Exists(installRoot)) Directory.Delete(installRoot, true);
            if (!silent) Console.WriteLine("Uninstalled " + AppTitle);
            return 0;
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine(ex.Message);
            return 1;
        }
    }
}
