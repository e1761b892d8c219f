/*
 * Keeps an installed copy of the PrileVan program under the user's roaming AppData folder up to
 * date from a web server, then starts it. Main chooses the path: a "force" argument runs forceau,
 * which installs the server's package without asking, and otherwise autoupdate compares the
 * server's version.txt with the local app\version.txt and asks the user first. Both paths find the
 * program's executable through app\exe.txt, download and unpack main.zip, stop running copies,
 * replace the app folder's top-level files with the package's, and launch the executable found
 * afterwards. An exception during either path is written to a report file in the temp folder, and
 * the user can then view it, retry, or launch the program anyway.
 */
using System;
using System.IO;
using System.Net;
using System.Windows.Forms;
using System.Diagnostics;
using System.IO.Compression;

namespace PrileVan
{
    public class Program
    {
        /// <summary>
        /// MessageBox is a Windows Forms call, and Windows Forms needs the main thread in a
        /// single-threaded apartment.
        /// </summary>
        [STAThread]
        private static void Main(string[] args)
        {
            autoupdateclass autoupdateclass = new autoupdateclass();

            // Any argument equal to "force" switches to the forced install, wherever it sits in
            // the list; other arguments are ignored.
            foreach (string arg in args)
            {

                if (arg == "force")
                {
                    autoupdateclass.forceau();
                    return;
                }
            }
            // Without "force" the version check runs, and the user may decline the update.
            autoupdateclass.autoupdate();
        }
        public class autoupdateclass
        {
            public static string updateServer = Environment.GetEnvironmentVariable("PRILEVAN_UPDATE_URL") ?? "https://updates.example/modautoupdate/";

            /// <summary>
            /// Runs the same install steps as the confirmed branch of autoupdate, but with no
            /// version check or prompt. Its Retry choice restarts this program with "force", so a
            /// retry stays on the forced path.
            /// </summary>
            public void forceau()
            {
                try
                {
                    // The client is kept because exe.txt may need to be downloaded again after the
                    // package is installed.
                    WebClient client = new WebClient();

                    string dataDir = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);

                    string exe;

                    // The executable path is AppData\prilevan plus the text of the local exe.txt.
                    // If that file can't be read, the server's exe.txt is used instead, so a first
                    // install or a damaged folder can still resolve a path.
                    try
                    {
                        exe = dataDir + @"\prilevan" + File.ReadAllText(dataDir + @"\prilevan\app\exe.txt");
                    }
                    catch
                    {
                        exe = dataDir + @"\prilevan" + client.DownloadString(updateServer + "exe.txt");
                    }

                    // If the path from exe.txt names no file, the first *.exe in the app folder is
                    // used. With none there, indexing [0] throws and control goes to the error
                    // handler.
                    if (!System.IO.File.Exists(exe))
                    {
                        exe = System.IO.Directory.GetFiles(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + "\\prilevan\\app\\", "*.exe")[0];
                    }

                    string dir = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);

                    // The package is saved inside the app folder, so that folder must already
                    // exist, or DownloadFile throws.
                    new WebClient().DownloadFile(updateServer + "main.zip", dir+"\\prilevan\\app\\update.zip");

                    // This overload does not overwrite: extraction throws if the app folder
                    // already holds an entry with a path inside the package. The later steps
                    // assume the package unpacks into a PrileVanAutoUpdate-main subfolder.
                    ZipFile.ExtractToDirectory(dir + "\\prilevan\\app\\update.zip", dir + "\\prilevan\\app\\");

                    File.Delete(dir + "\\prilevan\\app\\update.zip");

                    // The process name is the executable path with the app folder prefix and
                    // ".exe" removed. For example, AppData\prilevan\app\Game.exe gives "Game".
                    // Running copies are stopped and awaited before deletion, because Windows will
                    // not delete the image file of a running process.
                    foreach (Process process in Process.GetProcessesByName(exe.Replace(dataDir + @"\prilevan\app\", "").Replace(".exe", "")))
                    {
                        process.Kill();
                        process.WaitForExit();
                    }

                    // GetFiles is not recursive, so only top-level files are removed. The
                    // extracted folder survives to supply their replacements.
                    foreach (string file in Directory.GetFiles(dir + "\\prilevan\\app"))
                    {
                        File.Delete(file);
                    }

                    // The package's extra folder is dropped with everything in it. If it is
                    // missing, Delete throws and the update stops in the error handler.
                    Directory.Delete(dir + "\\prilevan\\app\\PrileVanAutoUpdate-main\\extra", true);

                    // Each top-level file of the package moves to the app folder root under its
                    // own name. Nested folders are not moved and are removed with the package
                    // folder next.
                    foreach (string file in Directory.GetFiles(dir+ "\\prilevan\\app\\PrileVanAutoUpdate-main\\"))
                    {
                        File.Move(file, dir + "\\prilevan\\app\\" + file.Replace(dir + "\\prilevan\\app\\" + "PrileVanAutoUpdate-main\\", ""));
                    }

                    Directory.Delete(dir + "\\prilevan\\app\\PrileVanAutoUpdate-main", true);

                    // The executable is resolved again, because the package just installed may
                    // carry a different exe.txt or executable.
                    try
                    {
                        exe = dataDir + @"\prilevan" + File.ReadAllText(dataDir + @"\prilevan\app\exe.txt");
                    }
                    catch
                    {
                        exe = dataDir + @"\prilevan" + client.DownloadString(updateServer + "exe.txt");
                    }

                    if (!System.IO.File.Exists(exe))
                    {
                        exe = System.IO.Directory.GetFiles(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + "\\prilevan\\app\\", "*.exe")[0];
                    }

                    // The updater does not wait for the started program; Main returns right after.
                    Process.Start(exe);
                }
                catch(Exception ex)
                {
                    // DateTime.Now.ToBinary gives a per-instant number, so repeated failures write
                    // separate report files.
                    string tempFile = Path.GetTempPath() + "\\" + DateTime.Now.ToBinary() + "_prilevanautoupdate.error";
                    File.WriteAllText(tempFile, ex.Message + " \n\n " + ex.Data + " \n\n " + ex.HelpLink + " \n\n " + ex.HResult + " \n\n " + ex.InnerException + " \n\n " + ex.Source + " \n\n " + ex.StackTrace + " \n\n " + ex.TargetSite + "\n\nprilevan error report");
                    // Abort opens the report, Retry starts a fresh updater process, and Ignore
                    // launches the program without updating. Closing the dialog another way does
                    // nothing further.
                    DialogResult result1 = MessageBox.Show("Something went wrong with the autoupdate \n (press abort for error, retry to retry, ignore to go to launcher)", "PrileVan AutoUpdate", MessageBoxButtons.AbortRetryIgnore, MessageBoxIcon.Error);
                    if (result1 == DialogResult.Abort)
                    {
                        try
                        {
                            // Failures here only produce another report file; the updater then
                            // ends.
                            Process.Start("notepad.exe", tempFile);
                        }
                        catch (Exception ex2)
                        {
                            File.WriteAllText(Path.GetTempPath() + "\\" + DateTime.Now.ToBinary() + "_prilevanautoupdate.error", ex2.Message + " \n\n " + ex2.Data + " \n\n " + ex2.HelpLink + " \n\n " + ex2.HResult + " \n\n " + ex2.InnerException + " \n\n " + ex2.Source + " \n\n " + ex2.StackTrace + " \n\n " + ex2.TargetSite + "\n\nprilevan error report");
                        }
                    }
                    if (result1 == DialogResult.Retry)
                    {
                        try
                        {
                            // The relaunch passes "force", so the new process installs again
                            // without asking.
                            Process.Start(Application.ExecutablePath, "force");
                        }
                        catch (Exception ex2)
                        {
                            File.WriteAllText(Path.GetTempPath() + "\\" + DateTime.Now.ToBinary() + "_prilevanautoupdate.error", ex2.Message + " \n\n " + ex2.Data + " \n\n " + ex2.HelpLink + " \n\n " + ex2.HResult + " \n\n " + ex2.InnerException + " \n\n " + ex2.Source + " \n\n " + ex2.StackTrace + " \n\n " + ex2.TargetSite + "\n\nprilevan error report");
                        }
                    }
                    if (result1 == DialogResult.Ignore)
                    {
                        try
                        {
                            // Here the path comes straight from the local exe.txt, with no server
                            // lookup or existence check. Any failure falls through to the first
                            // *.exe in the app folder.
                            Process.Start(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + @"\prilevan\" + File.ReadAllText(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + @"\prilevan\app\exe.txt"));
                        }
                        catch (Exception ex2)
                        {
                            File.WriteAllText(Path.GetTempPath() + "\\" + DateTime.Now.ToBinary() + "_prilevanautoupdate.error", ex2.Message + " \n\n " + ex2.Data + " \n\n " + ex2.HelpLink + " \n\n" + ex2.HResult + " \n\n " + ex2.InnerException + " \n\n " + ex2.Source + " \n\n" + ex2.StackTrace + " \n\n" + ex2.TargetSite + "\n\nprilevan error report");
                            // This runs inside the catch, so an exception here is not handled by
                            // this method.
                            Process.Start(System.IO.Directory.GetFiles(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + "\\prilevan\\app\\", "*.exe")[0]);
                        }

                    }
                }
            }

            /// <summary>
            /// Compares versions, then either installs and launches or just launches. In every
            /// branch the executable path is resolved from exe.txt just before Process.Start.
            /// </summary>
            public void autoupdate()
            {
                try
                {

                    WebClient client = new WebClient();

                    string dataDir = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);

                    // The path is resolved before the version check so the kill step can name the
                    // running process.
                    string exe; try { exe = dataDir + @"\prilevan" + File.ReadAllText(dataDir + @"\prilevan\app\exe.txt"); } catch { exe = dataDir + @"\prilevan" + client.DownloadString(updateServer + "exe.txt"); }
                    if (!System.IO.File.Exists(exe)) { exe = System.IO.Directory.GetFiles(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + "\\prilevan\\app\\", "*.exe")[0]; }

                    // The server is contacted on every run; when it can't be reached, the error
                    // dialog appears instead of a launch.
                    string versionFromServer = client.DownloadString(updateServer + "version.txt");
                    string versionCurrent = File.ReadAllText(dataDir + @"\prilevan\app\version.txt");

                    // int.Parse allows surrounding whitespace such as a trailing newline, but
                    // non-numeric text throws FormatException and lands in the handler. For
                    // example, server "12" against local "11" offers the update; an equal or lower
                    // number launches directly.
                    int intVersionFromServer = int.Parse(versionFromServer);
                    int intVersionCurrent = int.Parse(versionCurrent);

                    if (intVersionFromServer > intVersionCurrent)
                    {
                        // Answering No skips the download and only launches the current install.
                        if (MessageBox.Show("There is an update available, do you want to install it?", "PrileVan AutoUpdate", MessageBoxButtons.YesNo) == DialogResult.Yes)
                        {
                            //downloads it
                            string dir = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);

                            new WebClient().DownloadFile(updateServer + "main.zip", dir + "\\prilevan\\app\\update.zip");

                            ZipFile.ExtractToDirectory(dir + "\\prilevan\\app\\update.zip", dir + "\\prilevan\\app\\");

                            File.Delete(dir + "\\prilevan\\app\\update.zip");

                            // This does the same as the forced path: stop every process whose name
                            // matches the executable, and wait for it to exit before its files are
                            // deleted.
                            foreach (Process process in Process.GetProcessesByName(exe.Replace(dataDir + @"\prilevan\app\", "").Replace(".exe", ""))) { process.Kill(); process.WaitForExit(); }

                            foreach (string file in Directory.GetFiles(dir + "\\prilevan\\app"))
                            {
                                File.Delete(file);
                            }

                            Directory.Delete(dir + "\\prilevan\\app\\PrileVanAutoUpdate-main\\extra", true);

                            foreach (string file in Directory.GetFiles(dir + "\\prilevan\\app\\PrileVanAutoUpdate-main\\"))
                            {
                                File.Move(file, dir + "\\prilevan\\app\\" + file.Replace(dir + "\\prilevan\\app\\" + "PrileVanAutoUpdate-main\\", ""));
                            }

                            Directory.Delete(dir + "\\prilevan\\app\\PrileVanAutoUpdate-main", true);

                            // The path is resolved again after the install, because the new
                            // package may change exe.txt.
                            try { exe = dataDir + @"\prilevan" + File.ReadAllText(dataDir + @"\prilevan\app\exe.txt"); } catch { exe = dataDir + @"\prilevan" + client.DownloadString(updateServer + "exe.txt"); }
                            if (!System.IO.File.Exists(exe)) { exe = System.IO.Directory.GetFiles(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + "\\prilevan\\app\\", "*.exe")[0]; }

                            Process.Start(exe);
                        }
                        else
                        {
                            // The user declined, so the existing install is launched with the
                            // usual exe.txt lookup and fallback.
                            try { exe = dataDir + @"\prilevan" + File.ReadAllText(dataDir + @"\prilevan\app\exe.txt"); } catch { exe = dataDir + @"\prilevan" + client.DownloadString(updateServer + "exe.txt"); }
                            if (!System.IO.File.Exists(exe)) { exe = System.IO.Directory.GetFiles(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + "\\prilevan\\app\\", "*.exe")[0]; }
                            Process.Start(exe);
                        }
                    }
                    else
                    {
                        // This is the no-update branch: the local version is equal or newer.
                        try { exe = dataDir + @"\prilevan" + File.ReadAllText(dataDir + @"\prilevan\app\exe.txt"); } catch { exe = dataDir + @"\prilevan" + client.DownloadString(updateServer + "exe.txt"); }
                        if (!System.IO.File.Exists(exe)) { exe = System.IO.Directory.GetFiles(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + "\\prilevan\\app\\", "*.exe")[0]; }
                        Process.Start(exe);
                    }

                }
                catch(Exception ex)
                {
                    // The report concatenates the exception's properties, separated by blank
                    // lines, and ends with a fixed signature line.
                    string tempFile = Path.GetTempPath() + "\\" + DateTime.Now.ToBinary() + "_prilevanautoupdate.error";
                    File.WriteAllText(tempFile, ex.Message + " \n\n " + ex.Data + " \n\n " + ex.HelpLink + " \n\n " + ex.HResult + " \n\n " + ex.InnerException + " \n\n " + ex.Source + " \n\n " + ex.StackTrace + " \n\n " + ex.TargetSite + "\n\nprilevan error report");
                    DialogResult result1 = MessageBox.Show("Something went wrong with the autoupdate \n (press abort for error, retry to retry, ignore to go to launcher)", "PrileVan AutoUpdate", MessageBoxButtons.AbortRetryIgnore, MessageBoxIcon.Error);
                    if (result1 == DialogResult.Abort)
                    {
                        try
                        {
                            Process.Start("notepad.exe", tempFile);
                        }
                        catch(Exception ex2)
                        {
                            File.WriteAllText(Path.GetTempPath() + "\\" + DateTime.Now.ToBinary() + "_prilevanautoupdate.error", ex2.Message + " \n\n " + ex2.Data + " \n\n " + ex2.HelpLink + " \n\n " + ex2.HResult + " \n\n " + ex2.InnerException + " \n\n " + ex2.Source + " \n\n " + ex2.StackTrace + " \n\n " + ex2.TargetSite + "\n\nprilevan error report");
                        }
                    }
                    if(result1 == DialogResult.Retry)
                    {
                        try
                        {
                            // The relaunch passes no arguments, so the new process repeats the
                            // version check and prompt instead of forcing an install.
                            Process.Start(Application.ExecutablePath);
                        }
                        catch(Exception ex2)
                        {
                            File.WriteAllText(Path.GetTempPath() + "\\" + DateTime.Now.ToBinary() + "_prilevanautoupdate.error", ex2.Message + " \n\n " + ex2.Data + " \n\n " + ex2.HelpLink + " \n\n " + ex2.HResult + " \n\n " + ex2.InnerException + " \n\n " + ex2.Source + " \n\n " + ex2.StackTrace + " \n\n " + ex2.TargetSite + "\n\nprilevan error report");
                        }
                    }
                    if(result1 == DialogResult.Ignore)
                    {
                        try
                        {
                            // Ignore launches from exe.txt directly, and falls back to the first
                            // *.exe in the app folder if that fails.
                            Process.Start(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + @"\prilevan\" + File.ReadAllText(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + @"\prilevan\app\exe.txt"));
                        }
                        catch(Exception ex2)
                        {
                            File.WriteAllText(Path.GetTempPath() + "\\" + DateTime.Now.ToBinary() + "_prilevanautoupdate.error", ex2.Message + " \n\n " + ex2.Data + " \n\n " + ex2.HelpLink + " \n\n" + ex2.HResult + " \n\n " + ex2.InnerException + " \n\n " + ex2.Source + " \n\n" + ex2.StackTrace + " \n\n" + ex2.TargetSite + "\n\nprilevan error report");
                            Process.Start(System.IO.Directory.GetFiles(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + "\\prilevan\\app\\", "*.exe")[0]);
                        }
                    }
                }
            }
        }
    }
}
