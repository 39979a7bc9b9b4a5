using System;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

namespace TasksService.Tests
{
    /// <summary>
    /// Starts the SQL Server stand-in (stubs/SqlServer) with the schema of src/TasksService, then
    /// builds a Run against it, as OnStart does: the resolver stays subscribed for the tests.
    /// </summary>
    public sealed class SqlServerFixture : IDisposable
    {
        internal const string ConnectionString = @"Server=(local)\NORTEDOR;database=nortedor;user id=sa;password=YOUR_PASSWORD";

        private readonly Process _server;
        internal readonly Run Run;

        public SqlServerFixture()
        {
            string root = AppDomain.CurrentDomain.BaseDirectory;
            while (!Directory.Exists(Path.Combine(root, "stubs")))
                root = Path.GetDirectoryName(root.TrimEnd(Path.DirectorySeparatorChar))!;

            string server = Directory.GetFiles(Path.Combine(root, "stubs", "SqlServer", "bin"), "SqlServer.dll", SearchOption.AllDirectories)
                .OrderBy(File.GetLastWriteTimeUtc).Last();
            string schema = Path.Combine(root, "src", "TasksService", "module_net.sql");

            _server = Process.Start(new ProcessStartInfo("dotnet", $"\"{server}\" YOUR_PASSWORD \"{schema}\"") { UseShellExecute = false })!;
            try
            {
                Run = new Run();
            }
            catch (Exception)
            {
                // xunit does not dispose a fixture whose constructor throws.
                Dispose();
                throw;
            }
        }

        internal static void Execute(string sql, params (string name, object value)[] parameters)
        {
            using (var conn = new SqlConnection(ConnectionString))
            using (var cmd = new SqlCommand(sql, conn))
            {
                conn.Open();
                foreach (var (name, value) in parameters)
                    cmd.Parameters.AddWithValue(name, value);
                cmd.ExecuteNonQuery();
            }
        }

        public void Dispose()
        {
            // SIGTERM, so the stand-in removes its pid file.
            if (!_server.HasExited)
                Process.Start("kill", _server.Id.ToString())!.WaitForExit();
            _server.WaitForExit();
        }
    }

    [CollectionDefinition("NORTEDOR")]
    public class NortedorCollection : ICollectionFixture<SqlServerFixture>
    {
    }
}
