/*
 * Prepares and drives the task manager behind the service. The constructor waits for the SQL
 * Server instance's Windows service and then retries opening a connection. Only after that does it
 * hook AppDomain.AssemblyResolve, so assemblies the runtime cannot find are supplied from the
 * module_net table. A request is answered by an already loaded assembly with the same simple name.
 * Failing that, it is answered by a DLL under bin, which is downloaded and Deflate-decompressed
 * when it is missing or its identity differs from the database row. Start and Stop create and stop
 * a TasksManager, and errors are written through TasksService.Log.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.ServiceProcess;
using System.Text;
using System.Threading;

using TasksLib;

namespace TasksService
{
    interface IRun
    {
        void Start();
        void Stop();
    }

    class Run
    {
        #region Variabile

        /// <summary>
        /// Built once in the constructor. Every database helper opens its own pooled connection
        /// with it.
        /// </summary>
        private readonly string _connectionString;
        /// <summary>
        /// Serializes the resolve handler, so only one resolution at a time checks, downloads and
        /// loads a file.
        /// </summary>
        private readonly object _syncResolveAssembly = new object();

        // tasks manager
        private TasksManager? _tasksManager;

        #endregion

        #region Constructor

        public Run()
        {
            try
            {
                string srvname = @"(local)\NORTEDOR";

                // WaitForStatus throws if the instance is not Running within 30 seconds, and that
                // aborts construction and with it OnStart.
                using (ServiceController sc = new ServiceController("MSSQL$NORTEDOR"))
                {
                    sc.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(30));
                }

                _connectionString = $@"Server={srvname};database=nortedor;integrated security=false;user id=sa;password=YOUR_PASSWORD;Persist Security Info=false;MultipleActiveResultSets=True;Connection Timeout=30;Application Name=Nexus Tasks Service;Max Pool Size=300;Pooling=true";
                // Blocks for up to about 50 seconds while retrying. It throws if the database
                // stays unreachable, so the resolver below is never registered in that case.
                VerificareConexiune();

                AppDomain.CurrentDomain.AssemblyResolve += CurrentDomain_AssemblyResolve;
            }
            catch (Exception)
            {
                throw;
            }
        }

        #endregion

        #region Start / Stop

        /// <summary>
        /// Failures are logged here and rethrown, so OnStart does not carry on when the task
        /// manager did not start.
        /// </summary>
        public void Start()
        {
            try
            {
                TasksManager tasksManager = new TasksManager();

                if(tasksManager == null)
                    throw new Exception("TasksLib.TasksManager este null");

                // Assigned before Start so that, if Start throws, the OnStop that OnStart calls
                // still reaches this manager through Stop.
                _tasksManager = tasksManager;
                tasksManager.Start();
            }
            catch(Exception ex)
            {
                TasksService.Log(ex.ToString());
                throw;
            }
        }

        public void Stop()
        {
            try
            {
                // A second call finds null and does nothing. Failures are only logged, so stopping
                // continues in OnStop.
                if (_tasksManager != null)
                {
                    _tasksManager.Stop();
                    _tasksManager = null;
                }
            }
            catch (Exception ex)
            {
                TasksService.Log(ex.ToString());
            }
        }

        #endregion 

        #region Metode private

        /// <summary>
        /// Tries up to 10 times, pausing 5 seconds after each failure, and stops as soon as Open
        /// succeeds. For example, a server that answers on the third try leaves two log entries and
        /// about 10 seconds of delay. The connection is only a probe and is closed by the using
        /// block.
        /// </summary>
        private void VerificareConexiune()
        {
            using(var conn = new SqlConnection(_connectionString))
            {
                for (int i = 0; i < 10 && conn.State != ConnectionState.Open; i++)
                {
                    try
                    {
                        conn.Open();
                    }
                    catch (Exception ex)
                    {
                        TasksService.Log("Incercare deschidere conexiune #" + (i + 1) + Environment.NewLine + ex.Message);

                        Thread.Sleep(5 * 1000);
                    }
                }

                if (conn.State != ConnectionState.Open)
                    throw new Exception("Eroare deschidere conexiune");
            }
        }

        /// <summary>
        /// Each call builds one log entry, which the finally block writes whether the handler
        /// returns an assembly or fails. Any exception is logged instead of thrown, and the handler
        /// then returns null, leaving the runtime to report the load failure.
        /// </summary>
        private Assembly? CurrentDomain_AssemblyResolve(object? sender, ResolveEventArgs args)
        {
            lock (_syncResolveAssembly)
            {
                StringBuilder log = new StringBuilder();
                log.AppendLine();

                try
                {
                    log.AppendLine($"[REQ] {args.Name}");

                    // determination
                    AssemblyName reqAsm = new AssemblyName(args.Name);
                    // Matches on simple name alone, so a loaded assembly of any version satisfies
                    // the request.
                    Assembly? currAsm = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == reqAsm.Name);

                    if (currAsm != null)
                    {
                        log.AppendLine($"[LDM] {currAsm.FullName}");
                        return currAsm;
                    }

                    string directory = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "bin");
                    // Satellite resource assemblies are looked up in, and downloaded to, bin\ro
                    // instead of bin.
                    if (reqAsm.Name.EndsWith(".resources"))
                    {
                        directory += @"\ro";
                    }

                    string file = Path.Combine(directory, $"{reqAsm.Name}.dll");

                    (string version, string culture, string pkt, string fileVersion)
                        discInfo = GetDiscFileInfo(file);

                    // An empty version means the file is missing or its metadata could not be
                    // read. Either way the download is attempted without comparing to the
                    // database.
                    if (discInfo.version == "")
                    {
                        log.AppendLine($"[DLD] {file}");
                        _ = DownloadFile(reqAsm, directory);
                    }
                    else
                    {
                        (string version, string culture, string pkt, string fileVersion)
                            dbInfo = GetDatabaseFileInfo(reqAsm.Name);

                        log.AppendLine($"[VER DK] {reqAsm.Name} {discInfo}");
                        log.AppendLine($"[VER DB] {reqAsm.Name} {dbInfo}");

                        if ((dbInfo.version, dbInfo.culture, dbInfo.pkt, dbInfo.fileVersion) != discInfo)
                        {
                            log.AppendLine($"[DOW] {file}");
                            _ = DownloadFile(reqAsm, directory);
                        }
                    }

                    log.AppendLine($"[LDD] {file}");
                    // If no file ended up at this path, LoadFile throws, and the catch below logs
                    // it.
                    return Assembly.LoadFile(file);
                }
                catch (Exception ex)
                {
                    log.AppendLine(ex.ToString());
                }
                finally
                {
                    // The leading AppendLine puts the request on its own line after the log
                    // timestamp. The trim drops the trailing line break so the entry does not end
                    // with a blank line.
                    TasksService.Log(log.ToString().TrimEnd(Environment.NewLine.ToCharArray()));
                }
            }

            return null;
        }

        /// <summary>
        /// Returns true once the file is written. It returns false when no matching row with data
        /// exists or when the target file is held by another process.
        /// </summary>
        private bool DownloadFile(AssemblyName reqAsm, string path)
        {
            using (var conn = new SqlConnection(_connectionString))
            {
                conn.Open();

                using (var cmd = conn.CreateCommand())
                {
                    // Zero disables the command timeout, so large binaries are not cut off.
                    cmd.CommandTimeout = 0;
                    cmd.CommandType = CommandType.Text;
                    cmd.CommandText = @"SELECT TOP (1) [bin], [ext]
                                                 FROM [nortedor].[dbo].[module_net]
                                                 WHERE [Name]           = @Name AND 
                                                       [Culture]        = @Culture AND 
                                                       [PublicKeyToken] = ISNULL(@PublicKeyToken, [PublicKeyToken]) AND 
                                                       [bin]            IS NOT NULL";

                    var culture = (reqAsm.CultureInfo != null ? reqAsm.CultureInfo.Name : "");
                    // The token becomes lowercase hex without dashes, for example bytes 0xAB,0x01
                    // become "ab01". An unsigned assembly gives an empty string, which is sent as
                    // NULL. ISNULL then compares the column with itself, matching any row whose
                    // token is not NULL.
                    var publicKeyToken = (reqAsm.GetPublicKeyToken() != null ? BitConverter.ToString(reqAsm.GetPublicKeyToken()!).Replace("-", "").ToLower() : "");

                    cmd.Parameters.AddWithValue("@Name", reqAsm.Name);
                    cmd.Parameters.AddWithValue("@Culture", culture);
                    cmd.Parameters.AddWithValue("@PublicKeyToken", publicKeyToken != "" ? publicKeyToken : DBNull.Value);

                    // SequentialAccess requires columns to be read in order, so the bin stream
                    // (column 0) is fully copied before ext (column 1) is read.
                    using (var dr = cmd.ExecuteReader(CommandBehavior.SequentialAccess))
                    {
                        if (dr.HasRows && dr.Read() && dr.IsDBNull(0) == false)
                        {
                            using (var ms = new MemoryStream())
                            {
                                using (Stream strBin = dr.GetStream(0))
                                {
                                    strBin.CopyTo(ms);
                                    // Rewound so the DeflateStream reads the compressed data from
                                    // its start.
                                    ms.Position = 0;
                                }

                                if (Directory.Exists(path) == false)
                                    Directory.CreateDirectory(path);

                                string ext = dr.GetString(1);
                                string savePath = Path.Combine(path, reqAsm.Name + "." + ext);

                                try
                                {
                                    // FileMode.Create truncates an existing file. The stored data
                                    // must be raw Deflate, with no GZip header.
                                    using (FileStream str = File.Open(savePath, FileMode.Create, FileAccess.ReadWrite, FileShare.ReadWrite))
                                    {
                                        using (DeflateStream def = new DeflateStream(ms, CompressionMode.Decompress))
                                        {
                                            def.CopyTo(str);
                                            return true;
                                        }
                                    }
                                }
                                catch (IOException ioexc) when (ioexc.Message.StartsWith("The process cannot access the file"))
                                {
                                    TasksService.Log($"{ioexc.Message}{Environment.NewLine}Urmatoarele procese utilizeaza fisierul {savePath}: {string.Join(", ", GetProcessesAssociatedToFile(savePath))}");
                                }
                            }
                        }
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Takes the first row with data for the name, whatever its culture or token. Version and
        /// culture are trimmed, the token is trimmed and lowercased, and the file version is taken
        /// as stored. No row leaves all four fields empty.
        /// </summary>
        private (string version, string culture, string pkt, string fileVersion) GetDatabaseFileInfo(string name)
        {
            (string version, string culture, string pkt, string fileVersion) info = ("", "", "", "");

            try
            {
                using (SqlConnection conn = new SqlConnection(_connectionString))
                {
                    conn.Open();

                    using (var cmd = conn.CreateCommand())
                    {
                        cmd.CommandTimeout = 0;
                        cmd.CommandType = CommandType.Text;
                        cmd.Parameters.AddWithValue("@Name", name);
                        cmd.CommandText = @"SELECT TOP (1) [Version], [Culture], [PublicKeyToken], [FileVersion]
                                                    FROM [nortedor].[dbo].[module_net]
                                                    WHERE [Name] = @Name AND bin IS NOT NULL";

                        using (var dr = cmd.ExecuteReader())
                        {
                            if (dr.HasRows && dr.Read())
                            {
                                info.version = dr.GetString(0).Trim();
                                info.culture = dr.GetString(1).Trim();
                                info.pkt = dr.GetString(2).Trim().ToLower();
                                info.fileVersion = dr.GetString(3);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                TasksService.Log(ex.ToString());
                throw;
            }

            return info;
        }

        private (string version, string culture, string pkt, string fileVersion) GetDiscFileInfo(string file)
        {
            (string version, string culture, string pkt, string fileVersion) info = ("", "", "", "");

            if (File.Exists(file) == false)
                return info;

            try
            {
                AssemblyName an = AssemblyName.GetAssemblyName(file);
                info.version = an.Version!.ToString();
                info.culture = an.CultureName;
                info.pkt = BitConverter.ToString(an.GetPublicKeyToken()!).Replace("-", "").ToLower();
                info.fileVersion = FileVersionInfo.GetVersionInfo(file).FileVersion!.Replace(" ", "").Replace(",", ".");
            }
            catch { }

            return info;
        }

        /// <summary>
        /// Compares each module path to the file case-insensitively. Processes whose modules cannot
        /// be read are skipped. The query is lazy and is evaluated when string.Join enumerates it.
        /// </summary>
        private static IEnumerable<Process> GetProcessesAssociatedToFile(string file)
        {
            return Process.GetProcesses().Where(x =>
            {
                try
                {
                    return !x.HasExited && x.Modules.OfType<ProcessModule>().Any(y => y.FileName.ToLowerInvariant() == file.ToLowerInvariant());
                }
                catch { }

                return false;
            });
        }

        #endregion
    }
}
