/*
 * Stores and reads, in a SQL Server database, machine registrations, per-machine module
 * statistics, async request states and the in-VRAM model lists that each machine reports. Each
 * instance opens one SqlConnection in its constructor, and every instance method sends its
 * commands over that connection. The static methods open a pooled connection of their own from
 * ConnString for each call. Machine reads map rows through ReadMachineRow and then run a second
 * query per machine that fills ModulesInfo through ReadMachineModules. Machine writes build an
 * ordered list of strings for a positional stored-procedure call, then insert or update one
 * ModulesOnMachines row per module and attach its JSON context.
 */
using static TelviNix.ModelInVRamUpdate;
using GARNODEXData;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Globalization;
using System.Text.Json;

namespace TelviNix
{
    /// <summary>
    /// All instance methods share the single conn field. The connection string does not enable
    /// multiple active result sets, so each data reader must be closed before the next command runs
    /// on that connection. This is why the read methods close their first reader before they query
    /// the module rows.
    /// </summary>
    public class GARNODEXDataLayer
    {
        /// <summary>
        /// Connect sets this field. It stays non-null even when Open fails, so Connected() reports
        /// the real state instead of a null check passing.
        /// </summary>
        private SqlConnection conn;

        /// <summary>
        /// Static, so the count is shared by every instance. It goes up by one just before most
        /// command executions in the instance methods; the static methods and AddJsonBlob do not
        /// count theirs.
        /// </summary>
        public static int NumCalls = 0;
        /// <summary>
        /// Set once when the type is initialized and never reassigned in this class.
        /// </summary>
        public static DateTime startTime = DateTime.Now;

        /// <summary>
        /// Every connection in this class uses this string. Each static method builds a new
        /// SqlConnection from it per call, and ADO.NET pooling reuses the physical connections, up
        /// to the 400 allowed by Max Pool Size.
        /// </summary>
        public static string ConnString = "Data Source=localhost;Initial Catalog=MYCS;Integrated Security=True;Connect Timeout=60;Encrypt=False;TrustServerCertificate=False;ApplicationIntent=ReadWrite;MultiSubnetFailover=False;Max Pool Size=400";


        /// <summary>
        /// The connection is opened at construction. If Open throws a SqlException, the object
        /// still exists with a closed connection, and callers can detect this through Connected().
        /// </summary>
        public GARNODEXDataLayer()
        {
            Connect();
        }

        ~GARNODEXDataLayer()
        {
        }

        /// <summary>
        /// Creates and opens a new SqlConnection on every call. Only a SqlException is caught and
        /// written to the console; any other exception from Open reaches the caller.
        /// </summary>
        public void Connect()
        {
            try
            {
                conn = new SqlConnection();
                conn.ConnectionString = ConnString;

                conn.Open();
            }
            catch (SqlException sqlEx)
            {
                Console.WriteLine(sqlEx.Message);
            }
        }



        /// <summary>
        /// Only a SqlException from Close is logged; the conn field keeps the closed connection, so
        /// Connect can replace it later.
        /// </summary>
        public void Close()
        {
            try
            {
                conn.Close();
            }
            catch (SqlException sqlEx)
            {
                Console.WriteLine(sqlEx.Message);
            }
        }

        /// <summary>
        /// Returns true only for ConnectionState.Open. Null, Closed, Connecting and Broken all give
        /// false.
        /// </summary>
        public bool Connected()
        {
            if (conn == null)
                return false;

            if (conn.State == ConnectionState.Open)
                return true;

            return false;
        }

        /// <summary>
        /// Calls one stored procedure with a server name and a cutoff time. Each returned row
        /// carries MachineName, LatestModelExpiry and a ModelDataJson array, and every array
        /// element becomes one CachedModelItem. For example, a row with MachineName "NodeA" and
        /// ModelDataJson [{"ModelName":"ModelX","SizeVram":4096},{"SizeVram":100}] gives ("nodea",
        /// expiry, "modelx", 4096) and ("nodea", expiry, "unknown", 100). A failure to connect, add
        /// parameters or run the query returns null, so callers can tell a failure from an empty
        /// array.
        /// </summary>
        public static CachedModelItem[] FindInVramModelsOnOtherGARNODEXSes(string garnodexServer, DateTime since)
        {

            using (SqlConnection conn = new SqlConnection(ConnString))
            {
                try
                {
                    conn.Open();
                }
                catch (SqlException e)
                {
                    System.Console.WriteLine("Error opening connection: " + e.Message);
                    // Returns null rather than an empty array, so a caller can tell that the
                    // lookup failed from a case where no other machine holds models.
                    return null;
                }

                using var command = new SqlCommand("sp_FindInVramModelsOnOtherMYCS", conn)
                {
                    CommandType = CommandType.StoredProcedure
                };

                try
                {
                    // AddWithValue infers the SQL types from the CLR values: string becomes
                    // nvarchar and DateTime becomes datetime.
                    command.Parameters.AddWithValue("@MYCSServer", garnodexServer);
                    command.Parameters.AddWithValue("@Since", since);
                }
                catch (ArgumentException ae)
                {
                    System.Console.WriteLine("Error adding parameter: " + ae.Message);
                    return null;
                }

                try
                {
                    // The reader and the command are disposed when the try block and the using
                    // scope end, on both the return path and the exception path.
                    using var reader = command.ExecuteReader();
                    List<CachedModelItem> items = new List<CachedModelItem>();
                    while (reader.Read())
                    {
                        // Only a FormatException is handled per row, for example when
                        // DateTime.Parse cannot read LatestModelExpiry with the current culture.
                        // That row adds no items and reading continues with the next row.
                        // Malformed ModelDataJson raises a Newtonsoft JsonReaderException, which
                        // is not a FormatException, so it falls through to the general catch and
                        // the whole call returns null.
                        try
                        {
                            // Every element of the ModelDataJson array becomes one item; an empty
                            // array gives none.
                            foreach (var token in JArray.Parse(reader["ModelDataJson"].ToString()))
                            {
                                if (token == null)
                                {
                                    throw new Exception("Invalid JSON format");
                                }
                                // Machine and model names are lowercased. A missing ModelName
                                // becomes "unknown" and a missing SizeVram becomes 0. The JSON
                                // keys are taken through nameof, so they must match the spelling
                                // of the CachedModelItem.ModelName and LoadedModelStats.SizeVram
                                // properties exactly.
                                CachedModelItem cachedModelItem = new CachedModelItem(reader["MachineName"].ToString().ToLower(), DateTime.Parse(reader["LatestModelExpiry"].ToString()),
                                                                                        token[nameof(CachedModelItem.ModelName)]?.ToString().ToLower() ?? "unknown",
                                                                                        token[nameof(LoadedModelStats.SizeVram)]?.Value<long>() ?? 0);
                                items.Add(cachedModelItem);
                            }
                        }
                        catch (FormatException fe)
                        {
                            System.Console.WriteLine("Error parsing data: " + fe.Message);
                        }
                    }

                    // When the procedure returns no rows, the loop never runs and an empty array
                    // is returned, not null.
                    return items.ToArray();
                }
                catch (SqlException e)
                {
                    System.Console.WriteLine("Error executing query: " + e.Message);
                    return null;
                }
                catch (Exception e)
                {
                    // Catches everything the SqlException handler does not, including JSON parse
                    // errors and casting errors, and reports each of them as null.
                    System.Console.WriteLine("Error executing query: " + e.Message);
                    return null;
                }

            } // using(...
        } // public static CachedModelItem[] FindInVramModelsOnOtherGARNODEXSes(string garnodexServer, DateTime since)


        /// <summary>
        /// Sends one machine's JSON list of in-VRAM models, its server name and its latest expiry
        /// to a single stored procedure call on a connection of its own. Unlike most methods here,
        /// it logs and then rethrows every failure, so the caller always learns when the write did
        /// not happen.
        /// </summary>
        public static void DeleteAndInsertVRamRecords(string machineName, string modelsInVRamJson, string MycsServer, DateTime latestModelExpiry)
        {
            try
            {
                using (SqlConnection conn = new SqlConnection(ConnString))
                {
                    conn.Open();

                    using (SqlCommand cmd = new SqlCommand("sp_DeleteVRamRecsAndCreateNew", conn))
                    {
                        cmd.CommandType = System.Data.CommandType.StoredProcedure;
                        cmd.Parameters.AddWithValue("@MachineName", machineName);
                        cmd.Parameters.AddWithValue("@ModelsInVRamJson", modelsInVRamJson);
                        cmd.Parameters.AddWithValue("@MYCSServer", MycsServer);
                        cmd.Parameters.AddWithValue("@LatestModelExpiry", latestModelExpiry);

                        cmd.ExecuteNonQuery();
                    }
                }
            }
            catch (SqlException sqlEx)
            {
                System.Console.WriteLine("An error occurred while executing the SQL command: " + sqlEx.Message);
                // The bare throw keeps the original stack trace, so the caller sees where the SQL
                // failure came from.
                throw;
            }
            catch (Exception ex)
            {
                System.Console.WriteLine("An unexpected error occurred: " + ex.Message);
                throw;
            }
        } // public static void DeleteAndInsertVRamRecords(...


        public static void UpdateWSConnectedStatus(WebSocketEndpointManager manager)
        {
            List<string> endpoints = manager.GetEndpoints();
            // The early return is required: with no endpoints the query would contain "NOT IN ()",
            // which is not valid T-SQL. In that case no row is changed.
            if(endpoints == null || endpoints.Count == 0)
            {
                return;
            }

            string SqlDataSource = GARNODEXDataLayer.ConnString;
            try
            {
                using (var connection = new SqlConnection(SqlDataSource))
                {
                    connection.Open();

                    // Create parameters first
                    var parameters = endpoints
                        .Select((endpoint, index) => new SqlParameter($"@p{index}", endpoint.ToLower()))
                        .ToList();

                    // Create parameter references using the parameter names
                    var parameterReferences = string.Join(", ", parameters.Select(p => p.ParameterName));

                    // Only the generated parameter names are placed in the SQL text; the endpoint
                    // values travel as parameters. SQL Server accepts at most 2100 parameters in
                    // one request, which limits how many endpoints a single call can pass. A NULL
                    // column makes NOT IN evaluate to unknown, not true, so the explicit IS NULL
                    // test is what clears those rows.
                    using (var command = new SqlCommand($@"
                    UPDATE Machines
                    SET WSConnected = 0
                    WHERE LOWER(WebSockEndPointServer) NOT IN ({parameterReferences})
                       OR WebSockEndPointServer IS NULL", connection))
                    {
                        // Add the parameters to the command
                        command.Parameters.AddRange(parameters.ToArray());
                        // Parameters must be added before execution, because the command text
                        // already refers to each @pN name.
                        command.ExecuteNonQuery();
                    }
                }
            }
            catch (Exception ex)
            {
                Serilog.Log.Error("An error occurred while updating WSConnected status: " + ex.Message);
            }
        }




        /// <summary>
        /// Records the start of an async request and returns the Id that the procedure produced. An
        /// empty serviceProcessor or uniqueId returns -1 without touching the database; null does
        /// not equal "", so a null value is passed on. A SqlException is logged and gives 0.
        /// </summary>
        public int InsertAsyncRequest(string serviceProcessor, string module, string uniqueId, DateTime startTime)
        {
            decimal id = 0;

            if (serviceProcessor == "" || uniqueId == "")
            {
                return -1;
            }

            try
            {
                SqlCommand oCmd = new SqlCommand("spInsertAsyncRequest", conn);
                oCmd.CommandType = CommandType.StoredProcedure;
                oCmd.Parameters.Add(new SqlParameter("@ServiceProcessor", serviceProcessor));
                oCmd.Parameters.Add(new SqlParameter("@Module", module));
                oCmd.Parameters.Add(new SqlParameter("@UniqueID", uniqueId));
                oCmd.Parameters.Add(new SqlParameter("@StartTime", startTime));

                NumCalls++;
                // The procedure's first column must come back as a decimal. Any other type throws
                // an InvalidCastException, which the SqlException handler does not catch.
                id = (decimal)oCmd.ExecuteScalar();
                if (id <= 0)
                {
                    Console.WriteLine("couldnt add to async table");
                }
            }
            catch (SqlException sqlEx)
            {
                Console.WriteLine(sqlEx.Message);
            }


            // The decimal is truncated to int. For example, 42m gives 42, and a logged SQL failure
            // leaves the value at 0.
            return (int)id;
        }

        /// <summary>
        /// An empty CausalityID or UniqueId skips the update. The state code depends on the flags,
        /// and Cancelled wins over Timeout: Cancelled = true with Timeout = true gives 2, and
        /// neither flag gives 1.
        /// </summary>
        public void UpdateAsyncRequest(string CausalityID, string UniqueId, int ReturnCode, bool Cancelled, bool Timeout)
        {
            if (CausalityID == "" || UniqueId == "")
            {
                return;
            }

            try
            {
                int state = 1; // 1 == completed
                if (Cancelled)
                {
                    state = 2; // 2 == cancelled
                }
                else if (Timeout)
                {
                    state = 3; // 3 == timeout
                }

                SqlCommand cmd = new SqlCommand("spUpdateAsyncRequest", conn);
                cmd.CommandType = CommandType.StoredProcedure;
                cmd.Parameters.Add(new SqlParameter("@LastUpdated", DateTime.UtcNow));
                cmd.Parameters.Add(new SqlParameter("@ServiceProcessor", UniqueId));
                cmd.Parameters.Add(new SqlParameter("@State", state));
                cmd.Parameters.Add(new SqlParameter("@CausalityID", CausalityID));
                cmd.Parameters.Add(new SqlParameter("@ReturnCode", ReturnCode));

                // The inner handler logs failures from executing the command. The outer handler
                // only sees SqlExceptions raised while the command is being built.
                try
                {
                    NumCalls++;
                    cmd.ExecuteScalar();
                }
                catch (SqlException sqlEx)
                {
                    Console.WriteLine(sqlEx.Message);
                }

            }
            catch (SqlException sqlEx)
            {
                Console.WriteLine(sqlEx.Message);
            }
        }



        /// <summary>
        /// Runs one stored-procedure call for each entry in the list, each stamped with its own
        /// UtcNow. A null list returns at once and an empty list sends nothing.
        /// </summary>
        public void MarkDroppedConns(List<string> DroppedConnsList)
        {
            if (DroppedConnsList == null)
            {
                return;
            }

            try
            {
                foreach (var droppedConn in DroppedConnsList)
                {

                    SqlCommand cmd = new SqlCommand("spMarkDroppedConns", conn);
                    cmd.CommandType = CommandType.StoredProcedure;
                    cmd.Parameters.Add(new SqlParameter("@LastUpdated", DateTime.UtcNow));
                    cmd.Parameters.Add(new SqlParameter("@UniqueIndx", droppedConn));

                    // A failure on one entry is logged and the loop goes on, so the remaining
                    // dropped connections are still marked.
                    try
                    {
                        NumCalls++;
                        cmd.ExecuteScalar();
                    }
                    catch (SqlException sqlEx)
                    {
                        Console.WriteLine(sqlEx.Message);
                    }
                } // foreach(var droppedConn...


            }
            catch (SqlException sqlEx)
            {
                Console.WriteLine(sqlEx.Message);
            }
        }

        /// <summary>
        /// A two-phase read. First, the machine rows matching the server, the count limit and the
        /// model name are mapped one at a time by ReadMachineRow. After that reader is closed, one
        /// module query runs per machine. With three matching machines, NumCalls rises by 4. Errors
        /// are logged and swallowed, so the list returned can hold only the machines read before a
        /// failure.
        /// </summary>
        public List<cRegistration_S> GetMachinesWithModel(string MYCSProcessorName, int NumMachines, string Model)
        {
            List<cRegistration_S>? retMachines = new List<cRegistration_S>();

            try
            {
                SqlCommand oCmd = new SqlCommand("spGetMachinesByModelName", conn);
                oCmd.CommandType = CommandType.StoredProcedure;
                oCmd.Parameters.Add(new SqlParameter("@MYCSServer", MYCSProcessorName));
                oCmd.Parameters.Add(new SqlParameter("@NumMachines", NumMachines));
                oCmd.Parameters.Add(new SqlParameter("@SearchModelName", Model));

                NumCalls++;
                using SqlDataReader rdr = oCmd.ExecuteReader();
                // HasRows stays true after every row has been consumed, so the loop ends only when
                // ReadMachineRow returns null because Read() found no more rows. An empty result
                // never enters the loop and leaves the list empty.
                while (rdr.HasRows)
                {
                    if (retMachines == null)
                        retMachines = new List<cRegistration_S> { };

                    var machine = ReadMachineRow(rdr);
                    if (machine == null)
                    {
                        break;
                    }

                    retMachines.Add(machine);

                }  // while (rdr.HasRows)


                // The reader has to be closed here, because the module queries below run on the
                // same connection, which allows only one open reader.
                rdr.Close();

                if (retMachines == null)
                {
                    return retMachines;
                }

                // now fill in the ModuleInfo in it.
                foreach (var reg in retMachines)
                {
                    SqlCommand oModulesCmd = new SqlCommand("spFindMachineModulesData", conn);
                    oModulesCmd.CommandType = CommandType.StoredProcedure;
                    oModulesCmd.Parameters.Add(new SqlParameter("@MachineName", reg.MachineName));

                    NumCalls++;

                    using SqlDataReader modulesRdr = oModulesCmd.ExecuteReader();

                    // ReadMachineModules returns null when the machine has no module rows, so
                    // ModulesInfo can be null after this assignment.
                    reg.ModulesInfo = ReadMachineModules(modulesRdr);

                    modulesRdr.Close();
                }

            }
            catch (SqlException sqlEx)
            {
                Console.WriteLine(sqlEx.Message);
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
            }

            return retMachines;
        } // public List<cRegistration_S> GetMachinesWithModel(string MYCSProcessorName, int NumMachines, string Model)

        /// <summary>
        /// The same two-phase read as GetMachinesWithModel, against the batch procedure, with a
        /// flag that asks for stressed machines as well. Failures are logged and the machines read
        /// so far are returned.
        /// </summary>
        public List<cRegistration_S> GetMachineBatch(string MYCSProcessorName, int NumMachines, Boolean StressedAsWell, GARNODEXData.ClientType CliType)
        {
            List<cRegistration_S>? retMachines = new List<cRegistration_S>() { };


            try
            {
                SqlCommand oCmd = new SqlCommand("spRequestClientBatch", conn);
                oCmd.CommandType = CommandType.StoredProcedure;
                oCmd.Parameters.Add(new SqlParameter("@MYCSServer", MYCSProcessorName));
                oCmd.Parameters.Add(new SqlParameter("@NumMachines", NumMachines));
                oCmd.Parameters.Add(new SqlParameter("@Stressed", StressedAsWell));
                // The client type is sent as the enum member's name through ToString(), so
                // renaming an enum member changes the text the procedure receives.
                oCmd.Parameters.Add(new SqlParameter("@Type", CliType.ToString()));

                NumCalls++;
                using SqlDataReader rdr = oCmd.ExecuteReader();
                while (rdr.HasRows)
                {
                    if (retMachines == null)
                        retMachines = new List<cRegistration_S> { };

                    var machine = ReadMachineRow(rdr);
                    if (machine == null)
                    {
                        break;
                    }

                    retMachines.Add(machine);

                } // while (rdr.HasRows)

                // Closed before the per-machine module queries, for the same single-reader reason.
                rdr.Close();

                if (retMachines == null)
                {
                    return retMachines;
                }

                // now fill in the ModuleInfo in it.
                foreach (var reg in retMachines)
                {
                    SqlCommand oModulesCmd = new SqlCommand("spFindMachineModulesData", conn);
                    oModulesCmd.CommandType = CommandType.StoredProcedure;
                    oModulesCmd.Parameters.Add(new SqlParameter("@MachineName", reg.MachineName));

                    NumCalls++;
                    using SqlDataReader modulesRdr = oModulesCmd.ExecuteReader();

                    reg.ModulesInfo = ReadMachineModules(modulesRdr);

                    modulesRdr.Close();
                }

            }
            catch (SqlException sqlEx)
            {
                Console.WriteLine(sqlEx.Message);
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
            }


            return retMachines;
        } // public List<cRegistration_S> GetMachineBatch(...)


        // include zombie records?
        public List<cRegistration_S> GetAllMachines(bool fZombie)
        {
            // Reads every machine through the same two-phase pattern, passing fZombie as @Zombie.
            // Unlike the other list readers, errors are logged and then propagate to the caller.
            List<cRegistration_S>? retMachines = new List<cRegistration_S>() { };

            try
            {
                SqlCommand oCmd = new SqlCommand("spGetAllMachines", conn);
                oCmd.CommandType = CommandType.StoredProcedure;
                oCmd.Parameters.Add(new SqlParameter("@Zombie", fZombie));

                NumCalls++;
                using SqlDataReader rdr = oCmd.ExecuteReader();
                while (rdr.HasRows)
                {
                    if (retMachines == null)
                        retMachines = new List<cRegistration_S> { };

                    var machine = ReadMachineRow(rdr);
                    if (machine == null)
                    {
                        break;
                    }

                    retMachines.Add(machine);
                } // while (rdr.HasRows)

                rdr.Close();

                if (retMachines == null)
                {
                    return retMachines;
                }

                // now fill in the ModuleInfo in it.
                foreach (var reg in retMachines)
                {
                    SqlCommand oModulesCmd = new SqlCommand("spFindMachineModulesData", conn);
                    oModulesCmd.CommandType = CommandType.StoredProcedure;
                    oModulesCmd.Parameters.Add(new SqlParameter("@MachineName", reg.MachineName));

                    NumCalls++;
                    using SqlDataReader modulesRdr = oModulesCmd.ExecuteReader();

                    reg.ModulesInfo = ReadMachineModules(modulesRdr);

                    modulesRdr.Close();
                }
            }
            // A failure is passed on, so a partial list is never taken as complete.
            catch (SqlException sqlEx)
            {
                Console.WriteLine(sqlEx.Message);
                throw;
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
                throw;
            }


            return retMachines;
        } // public List<cRegistration_S> GetAllMachines(bool fZombie)


        /// <summary>
        /// Looks up one machine by name. Only the first row is mapped; any further rows are
        /// ignored. Returns null when no row matches or when an error is logged. Otherwise it
        /// returns the machine with ModulesInfo set to its module rows, or to an empty list when
        /// there are none.
        /// </summary>
        public cRegistration_S? FindMachine(string MachineName)
        {
            cRegistration_S? retMachine = null;

            SqlDataReader? rdr = null;
            try
            {
                SqlCommand oCmd = new SqlCommand("spFindMachine", conn);
                oCmd.CommandType = CommandType.StoredProcedure;
                oCmd.Parameters.Add(new SqlParameter("@MachineName", MachineName));

                NumCalls++;
                rdr = oCmd.ExecuteReader();
                if (rdr.HasRows)
                {
                    // ReadMachineRow advances the reader by one row itself, so no Read() call is
                    // needed before it.
                    retMachine = ReadMachineRow(rdr);
                    // Closed before the module query, which runs on the same connection.
                    rdr.Close();
                }
                else
                {
                    rdr.Close();
                    return null;
                }

                // we have finished reading the top part of the machine , now load the module info
                SqlCommand oModulesCmd = new SqlCommand("spFindMachineModulesData", conn);
                oModulesCmd.CommandType = CommandType.StoredProcedure;
                oModulesCmd.Parameters.Add(new SqlParameter("@MachineName", MachineName));

                // The module query uses the MachineName argument, not the name stored in the row
                // that was just read.
                NumCalls++;
                rdr = oModulesCmd.ExecuteReader();
                if (rdr.HasRows)
                {
                    if (retMachine != null)
                        retMachine.ModulesInfo = ReadMachineModules(rdr);
                }
                else
                {
                    // Unlike FindMachineByIndx and FindMachineByID, this method gives a machine
                    // with no module rows an empty list rather than leaving ModulesInfo as the new
                    // object had it.
                    if (retMachine != null)
                        retMachine.ModulesInfo = new List<cModule>();
                }

                rdr.Close();

            }
            catch (SqlException sqlEx)
            {
                Console.WriteLine(sqlEx.Message);
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
            }
            finally
            {
                // A row that fails to map leaves the reader open on this connection otherwise.
                rdr?.Close();
            }

            return retMachine;
        } // cRegistration? FindMachine(string MachineName)


        /// <summary>
        /// Finds a machine by UniqueIndx together with a WSConnected filter, then loads its
        /// modules. When there are no module rows, ModulesInfo is left as it was on the newly
        /// constructed cRegistration_S.
        /// </summary>
        public cRegistration_S? FindMachineByIndx(string UniqueIndx, bool Connected)
        {
            cRegistration_S? retMachine = null;

            SqlDataReader? rdr = null;
            try
            {
                SqlCommand oCmd = new SqlCommand("spFindMachineByIndx", conn);
                oCmd.CommandType = CommandType.StoredProcedure;
                oCmd.Parameters.Add(new SqlParameter("@UniqueIndx", UniqueIndx));
                oCmd.Parameters.Add(new SqlParameter("@WSConnected", Connected));

                NumCalls++;
                rdr = oCmd.ExecuteReader();
                if (rdr.HasRows)
                {
                    retMachine = ReadMachineRow(rdr);
                    rdr.Close();
                }
                else
                {
                    rdr.Close();
                    return null;
                }

                // we have finished reading the top part of the machine , now load the module info
                SqlCommand oModulesCmd = new SqlCommand("spFindMachineModulesData", conn);
                oModulesCmd.CommandType = CommandType.StoredProcedure;
                // The module lookup uses the name taken from the database row, because only the
                // index was passed in.
                oModulesCmd.Parameters.Add(new SqlParameter("@MachineName", retMachine?.MachineName));

                NumCalls++;
                rdr = oModulesCmd.ExecuteReader();
                if (rdr.HasRows)
                {
                    if (retMachine != null)
                        retMachine.ModulesInfo = ReadMachineModules(rdr);
                }

                rdr.Close();

            }
            catch (SqlException sqlEx)
            {
                Console.WriteLine(sqlEx.Message);
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
            }
            finally
            {
                // A row that fails to map leaves the reader open on this connection otherwise.
                rdr?.Close();
            }

            return retMachine;
        }


        /// <summary>
        /// Finds a machine by its database Id, then loads its modules by the row's MachineName.
        /// ModulesInfo is left untouched when there are no module rows.
        /// </summary>
        public cRegistration_S? FindMachineByID(int ID)
        {
            cRegistration_S? retMachine = null;

            SqlDataReader? rdr = null;
            try
            {
                SqlCommand oCmd = new SqlCommand("spFindMachineByID", conn);
                oCmd.CommandType = CommandType.StoredProcedure;
                oCmd.Parameters.Add(new SqlParameter("@ID", ID));

                NumCalls++;
                rdr = oCmd.ExecuteReader();
                if (rdr.HasRows)
                {
                    retMachine = ReadMachineRow(rdr);
                    rdr.Close();
                }
                else
                {
                    rdr.Close();
                    return null;
                }

                // we have finished reading the top part of the machine , now load the module info
                SqlCommand oModulesCmd = new SqlCommand("spFindMachineModulesData", conn);
                oModulesCmd.CommandType = CommandType.StoredProcedure;
                oModulesCmd.Parameters.Add(new SqlParameter("@MachineName", retMachine?.MachineName));

                NumCalls++;
                rdr = oModulesCmd.ExecuteReader();
                if (rdr.HasRows)
                {
                    if (retMachine != null)
                        retMachine.ModulesInfo = ReadMachineModules(rdr);
                }

                rdr.Close();

            }
            catch (SqlException sqlEx)
            {
                Console.WriteLine(sqlEx.Message);
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
            }
            finally
            {
                // A row that fails to map leaves the reader open on this connection otherwise.
                rdr?.Close();
            }

            return retMachine;
        } // public cRegistration? FindMachineByID(int ID)



        /// <summary>
        /// Maps every remaining row of a module reader to a cModule. Returns null when the reader
        /// has no rows, which callers store as-is. AvModuleExecutionTime, StDevModuleExecutionTime
        /// and AvModuleProcessorTime are cast directly to double, so those columns must be SQL
        /// float and non-NULL; a NULL or another numeric type throws an InvalidCastException.
        /// </summary>
        private static List<cModule>? ReadMachineModules(SqlDataReader outRow)
        {
            cModule? oMod;

            // Null, rather than an empty list, lets a caller tell "no module rows" apart from rows
            // that were read.
            if (outRow.HasRows == false)
                return null;

            var modInfo = new List<cModule>();

            while (outRow.Read())
            {
                // Convert.ToUInt64 accepts any numeric column type for the RAM figures, but a NULL
                // (DBNull) value still throws.
                oMod = new cModule
                {
                    ModuleGroupName = (string)outRow["ModuleGroupName"],
                    AvModuleExecutionTime = (double)outRow["AvModuleExecutionTime"],
                    StDevModuleExecutionTime = (double)outRow["StDevModuleExecutionTime"],
                    AvModuleProcessorTm = (double)outRow["AvModuleProcessorTime"],
                    AvModuleRamUseWS = Convert.ToUInt64(outRow["AvModuleRamUseWS"]),
                    AvModuleRamUsePB = Convert.ToUInt64(outRow["AvModuleRamUsePB"])
                };

                // See if there is a json context for this module.
                if (outRow["JsonBlobContext"] != DBNull.Value)
                {
                    oMod.JsonBlob = (string)outRow["JsonBlobContext"];
                    // JsonValidationParm is read only when a JSON context is present; a row
                    // without a context leaves JsonBlob and JsonValidationParam at their defaults.
                    oMod.JsonValidationParam = Convert.ToInt32(outRow["JsonValidationParm"]);
                }

                modInfo.Add(oMod);
            }


            return modInfo;
        }

        /// <summary>
        /// Turns a string into a stable 64-bit number: the first 8 bytes of the string's SHA-256
        /// digest over UTF-8, read by BitConverter in the machine's byte order. Unlike
        /// string.GetHashCode, which .NET randomizes per process, the result is the same across
        /// runs. A null or empty string gives 0.
        /// </summary>
        static ulong GetNumericHash(string text)
        {
            if (String.IsNullOrEmpty(text))
            {
                return 0ul;
            }

            using (var sha256 = System.Security.Cryptography.SHA256.Create())
            {
                byte[] textBytes = System.Text.Encoding.UTF8.GetBytes(text);

                return BitConverter.ToUInt64(sha256.ComputeHash(textBytes), 0);
            }
        }

        /// <summary>
        /// Advances the reader by one row and maps it to a new cRegistration_S. Returns null when
        /// Read() finds no further row, and the list readers rely on this to stop. Every column is
        /// read by a direct cast, so a NULL in any of them throws an InvalidCastException, which is
        /// handled by the caller's catch blocks.
        /// </summary>
        private static cRegistration_S? ReadMachineRow(SqlDataReader outRow)
        {
            var reg = new cRegistration_S();

            if (outRow.Read() == false)
                return null;

            // DBIdentity and ID are both taken from the same Id column.
            reg.DBIdentity = (int)outRow["Id"];
            reg.ID = (int)outRow["Id"];
            reg.LastUpdatedUtc = (DateTime)outRow["LastUpdated"];
            reg.UniqueIndx = (string)outRow["UniqueIndx"];
            // The hash is derived here from UniqueIndx, so every machine read from the database
            // carries it without a second pass.
            reg.UniqueIndxHash = GetNumericHash(reg.UniqueIndx);
            reg.MachineName = (string)outRow["MachineName"];
            reg.IPHostname = (string)outRow["IpHostName"];
            // The IpAddresses, NetAdapters and VideoAdapters columns hold JSON text that
            // Newtonsoft turns back into an array and lists. Malformed JSON throws out of this
            // method.
            reg.IPAddresses = JsonConvert.DeserializeObject<string[]>((string)outRow["IpAddresses"]);
            reg.OSVer = (string)outRow["OSVer"];
            reg.ProcessorArch = (string)outRow["ProcessorArch"];
            reg.PhysicalRam = Convert.ToUInt64(outRow["PhysicalRam"]);
            reg.ProcessorCount = (int)outRow["ProcessorCount"];
            reg.ClientVersion = (string)outRow["ClientVersion"];
            reg.ProcessorID = (string)outRow["ProcessorID"];
            reg.Timezone = (string)outRow["Timezone"];
            reg.CurrentMachineTime = (DateTime)outRow["CurrentMachineTime"];
            reg.RegClientTimeStamp = (DateTime)outRow["RegClientTimestamp"];
            reg.myAdapters = JsonConvert.DeserializeObject<List<NetAdapters>>((string)outRow["NetAdapters"]);
            reg.myGraphicsCards = JsonConvert.DeserializeObject<List<GetActiveServers.VideoAdapters>>((string)outRow["VideoAdapters"]);
            reg.ListenSocketAddr = (string)outRow["ListenSocketAddr"];
            reg.WSConnected = (bool)outRow["WSConnected"];
            reg.OnACPower = (bool)outRow["OnACPower"];
            reg.BatteryPerc = (int)outRow["BatteryPerc"];
            reg.IdleSeconds = Convert.ToUInt32(outRow["IdleSeconds"]);
            // RoundTripLatency must be a SQL time column, which the provider returns as a
            // TimeSpan.
            reg.RoundtripLatency = (TimeSpan)outRow["RoundTripLatency"];
            // The stored value is whole seconds as a bigint. It becomes ticks at 10,000,000 per
            // second; for example, 3600 gives 36,000,000,000 ticks, which is one hour.
            reg.OSRuntime = new TimeSpan(TimeSpan.TicksPerSecond * (long)outRow["OSRuntimeSeconds"]);
            reg.RuntimeReceived = (bool)outRow["RuntimeReceived"];
            reg.SystemCalcCapability = Convert.ToUInt64(outRow["SystemCalcCapability"]);
            reg.GPUCalcCapability = (double)outRow["GPUCalcCapability"];
            reg.OutstandingCalls = (int)outRow["OutstandingCalls"];
            reg.ServiceCallsPerHour = (double)outRow["ServiceCallsPerHour"];
            reg.WebSockEndpointServer = (string)outRow["WebSockEndPointServer"];

            // The R-prefixed runtime columns are read only when RuntimeReceived is set. Otherwise
            // RuntimeData keeps whatever value the new object had.
            if (reg.RuntimeReceived)
            {
                reg.RuntimeData = new ClientRuntimePerformance();

                reg.RuntimeData.AvCPU = (double)outRow["RAvCPU"];
                reg.RuntimeData.PercCPUOver80 = (double)outRow["RPercCPUOver80"];
                reg.RuntimeData.AvMemAvailable = (double)outRow["RAvMemAvail"];
                reg.RuntimeData.AvPgSec = (double)outRow["RAvPgSec"];
                reg.RuntimeData.PercPgSecOver500 = (double)outRow["RPercPgSecOver500"];
                reg.RuntimeData.AvDiskQ = (double)outRow["RAvDiskQ"];
                reg.RuntimeData.PercDiskQOver20 = (double)outRow["RPercDiskQOver20"];
                reg.RuntimeData.ClientTimeStamp = (DateTime)outRow["RTimestamp"];
            }

            return reg;
        } // private cRegistration? ReadMachineRow(SqlDataReader outRow)


        /// <summary>
        /// An empty UniqueIndx skips the call. The procedure must return an int in its first
        /// column; a null or any other type throws, and only a SqlException is caught.
        /// </summary>
        public void DeleteMachine(string UniqueIndx)
        {
            if (UniqueIndx == "")
            {
                return;
            }

            try
            {
                SqlCommand oCmd = new SqlCommand("spDeleteMachine", conn);
                oCmd.CommandType = CommandType.StoredProcedure;
                oCmd.Parameters.Add(new SqlParameter("@LastUpdated", DateTime.UtcNow));
                oCmd.Parameters.Add(new SqlParameter("@UniqueIndx", UniqueIndx));

                NumCalls++;
                int ID = (int)oCmd.ExecuteScalar();
                if (ID <= 0)
                {
                    Console.WriteLine("couldnt delete item from Machines table");
                }
            }
            catch (SqlException sqlEx)
            {
                Console.WriteLine(sqlEx.Message);
            }
        }



        /// <summary>
        /// The count returned by the cleanup procedure is passed back through RecordsMarked. On any
        /// error the caller's value is left unchanged.
        /// </summary>
        public void MachineSessionCleanup(ref int RecordsMarked)
        {
            try
            {
                SqlCommand oCmd = new SqlCommand("[spMachineSessionCleanup]", conn);
                oCmd.CommandType = CommandType.StoredProcedure;

                NumCalls++;
                RecordsMarked = (int)oCmd.ExecuteScalar();
            }
            catch (SqlException sqlEx)
            {
                Console.WriteLine(sqlEx.Message);
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
            }
        }


        /// <summary>
        /// Writes a machine's quick status change (time, connection, power, idle time, latency,
        /// capabilities) through one procedure, then records the single module in NewAppAvailable
        /// against the Id that the procedure returns. A null ChangeRec does nothing.
        /// </summary>
        public void ImmediateMachineChange(cImmediateChange_S ChangeRec)
        {
            if (ChangeRec == null)
            {
                return;
            }

            try
            {

                // Basically just updating the datetime of the immediate change.
                SqlCommand oCmd = new SqlCommand("spImmediateChange", conn);
                oCmd.CommandType = CommandType.StoredProcedure;
                oCmd.Parameters.Add(new SqlParameter("@LastUpdated", DateTime.UtcNow));
                oCmd.Parameters.Add(new SqlParameter("@UniqueIndx", ChangeRec.UniqueIndx));
                oCmd.Parameters.Add(new SqlParameter("@CurrentMachineTime", ChangeRec.LocalSystemTime));
                oCmd.Parameters.Add(new SqlParameter("@WSConnected", ChangeRec.WSConnected));

                oCmd.Parameters.Add(new SqlParameter("@WSEndpointAddr", ChangeRec.WSEndpointAddress));
                // These (int) casts run in an unchecked context, so a value outside the int range
                // wraps instead of throwing.
                oCmd.Parameters.Add(new SqlParameter("@IdleSeconds", (int)ChangeRec.IdleSeconds));
                oCmd.Parameters.Add(new SqlParameter("@OnACPower", ChangeRec.OnACPower));
                oCmd.Parameters.Add(new SqlParameter("@BatteryPerc", ChangeRec.BatteryPerc));
                oCmd.Parameters.Add(new SqlParameter("@RoundTripLatency", ChangeRec.RoundtripLatency));
                oCmd.Parameters.Add(new SqlParameter("@SystemCalcCapability", (int)ChangeRec.SystemCalcCapabilities));
                oCmd.Parameters.Add(new SqlParameter("@GPUCalcCapability", (double)ChangeRec.GPUCalcCapabilities));

                NumCalls++;
                // The returned Id becomes the MachineID for the module reference. The module step
                // below runs even when the Id is 0 or negative, and a null NewAppAvailable returns
                // early inside AddReferencesForModulesOnPC.
                int ID = (int)oCmd.ExecuteScalar();
                if (ID <= 0)
                {
                    Console.WriteLine("couldnt update Machines table in IC function");
                }

                // should also add the module data if it has been sent now as well
                AddReferencesForModulesOnPC(ChangeRec.NewAppAvailable, ID);
            }
            catch (SqlException sqlEx)
            {
                Console.WriteLine(sqlEx.Message);
            }
        } // public void ImmediateMachineChange(cImmediateChange_S ChangeRec)

        // when a client machine sends a period update.
        public void UpdateMachine(cPeriodReg_S reg)
        {
            // The order of the values list is the contract: CreateExecCommand binds them
            // positionally as @p0 to @p24, 17 status values plus 8 runtime values. Every value is
            // sent as a string that SQL Server converts to the procedure's parameter types.
            // DateTime and double values therefore use current-culture ToString formats, which the
            // server must be able to parse.
            try
            {
                // The wired flag is worked out here from the client's adapters and sent as the
                // eighth value.
                bool fHardNetWired = IsHardNetWired(reg.NetAdapters);

                List<string> values = new List<string>
                {
                    DateTime.UtcNow.ToString(),
                    Convert.ToString(reg.UniqueID),
                    reg.LocalSystemTime.ToString(),
                    reg.WSConnected.ToString(),
                    reg.OnACPower.ToString(),
                    reg.BatteryPerc.ToString(),
                    reg.IdleSeconds.ToString(),
                    fHardNetWired.ToString(),
                    JsonConvert.SerializeObject(reg.IpAddrs),
                    JsonConvert.SerializeObject(reg.NetAdapters),
                    JsonConvert.SerializeObject(reg.GraphicsAdapters),
                    ((long)(reg.OSRuntime.TotalSeconds)).ToString(),
                    reg.RoundTripTm.ToString(),
                    "true",
                    reg.SystemCapability.ToString(),
                    reg.GPUCapability.ToString(),
                    reg.ServiceCallsPerHour.ToString()
                };

                // Unlike the insert path, these runtime values are read without checking
                // RuntimeReceived, so reg.RuntimeData must be set. A null value throws a
                // NullReferenceException, which the SqlException handler does not catch.
                values.Add(reg.RuntimeData.AvCPU.ToString());
                values.Add(reg.RuntimeData.PercCPUOver80.ToString());
                values.Add(reg.RuntimeData.AvMemAvailable.ToString());
                values.Add(reg.RuntimeData.AvPgSec.ToString());
                values.Add(reg.RuntimeData.PercPgSecOver500.ToString());
                values.Add(reg.RuntimeData.AvDiskQ.ToString());
                values.Add(reg.RuntimeData.PercDiskQOver20.ToString());
                values.Add(reg.RuntimeData.ClientTimeStamp.ToString());



                // The text command "exec spUpdateMachine @p0,...,@p24" binds by position, so the
                // values list must follow the procedure's parameter order.
                SqlCommand oCmd = CreateExecCommand("spUpdateMachine", values);
                oCmd.UpdatedRowSource = UpdateRowSource.OutputParameters;

                // use the module info sent so update the references

                NumCalls++;
                // The procedure returns the machine's row Id, which the loop below uses as
                // MachineID for each module reference.
                int ID = (int)oCmd.ExecuteScalar();
                if (ID <= 0)
                {
                    Console.WriteLine("couldnt write into ModuleOnMachines table");
                }

                // reg.ModulesInfo must be non-null. Each module is either inserted as a new
                // ModulesOnMachines row or updated in place.
                foreach (var mod in reg.ModulesInfo)
                {
                    AddReferencesForModulesOnPC(mod, ID);
                }

            }
            catch (SqlException sqlEx)
            {
                Console.WriteLine(sqlEx.Message);
            }
        } // public void UpdateMachineData(cPeriodReg reg)


        /// <summary>
        /// Stamps LastUpdated with UtcNow on the machine with this database Id. Errors are logged
        /// and swallowed.
        /// </summary>
        public void UpdateMachineTimeStamp(int ID)
        {
            try
            {
                SqlCommand oCmd = new SqlCommand("spUpdateMachineTimeStampID", conn);
                oCmd.CommandType = CommandType.StoredProcedure;
                oCmd.Parameters.Add(new SqlParameter("@ID", ID));
                oCmd.Parameters.Add(new SqlParameter("@LastUpdated", DateTime.UtcNow));
                oCmd.UpdatedRowSource = UpdateRowSource.OutputParameters;

                NumCalls++;
                oCmd.ExecuteScalar();
            }
            catch (SqlException sqlEx)
            {
                Console.WriteLine(sqlEx.Message);
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
            }
        }

        /// <summary>
        /// The same timestamp update, keyed by UniqueIndx instead of the database Id.
        /// </summary>
        public void UpdateMachineTimeStamp(string UniqueIndx)
        {
            try
            {
                SqlCommand oCmd = new SqlCommand("spUpdateMachineTimeStamp", conn);
                oCmd.CommandType = CommandType.StoredProcedure;
                oCmd.Parameters.Add(new SqlParameter("@UniqueIndx", UniqueIndx));
                oCmd.Parameters.Add(new SqlParameter("@LastUpdated", DateTime.UtcNow));
                oCmd.UpdatedRowSource = UpdateRowSource.OutputParameters;

                NumCalls++;
                oCmd.ExecuteScalar();
            }
            catch (SqlException sqlEx)
            {
                Console.WriteLine(sqlEx.Message);
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
            }
        }



        public void UpdateMachineWSConnection(int ID, string ListenSocketAddrEP, int PID)
        {
            try
            {
                if (string.IsNullOrEmpty(ListenSocketAddrEP))
                    throw new ArgumentException("Endpoint cannot be null or empty");

                // Find the last colon that separates IP from port
                int lastColon = ListenSocketAddrEP.LastIndexOf(':');
                // The last colon is used because IPv6 addresses contain colons of their own.
                if (lastColon == -1)
                    throw new FormatException("Invalid endpoint format - missing port");

                // Split into IP and port
                var ip = ListenSocketAddrEP.Substring(0, lastColon);
                var port = ListenSocketAddrEP.Substring(lastColon + 1);

                // Handle bracketed IPv6
                var ipToValidate = ip;
                if (ip.StartsWith("[") && ip.EndsWith("]"))
                    ipToValidate = ip.Substring(1, ip.Length - 2);

                // Validate
                if (!System.Net.IPAddress.TryParse(ipToValidate, out _))
                    throw new FormatException("Invalid IP address format");

                // The port must parse as an int between 1 and 65535 (IPEndPoint.MaxPort); for
                // example, "0" or "70000" are both rejected.
                if (!int.TryParse(port, out int portNum) || portNum < 1 || portNum > System.Net.IPEndPoint.MaxPort)
                    throw new FormatException("Invalid port number");

                SqlCommand oCmd = new SqlCommand("spUpdateMachineWSConnectionUsingID", conn);
                oCmd.CommandType = CommandType.StoredProcedure;
                oCmd.Parameters.Add(new SqlParameter("@ID", ID));
                oCmd.Parameters.Add(new SqlParameter("@LastUpdated", DateTime.UtcNow));
                oCmd.Parameters.Add(new SqlParameter("@ListenSocketAddr", ListenSocketAddrEP));
                oCmd.Parameters.Add(new SqlParameter("@PID", PID));
                oCmd.UpdatedRowSource = UpdateRowSource.OutputParameters;

                NumCalls++;
                oCmd.ExecuteScalar();
            }
            catch (ArgumentException ex)
            {
                Console.WriteLine($"Validation error: {ex.Message}");
            }
            catch (FormatException ex)
            {
                Console.WriteLine($"Format error: {ex.Message}");
            }
            catch (SqlException sqlEx)
            {
                Console.WriteLine($"Database error: {sqlEx.Message}");
            }
            catch (Exception ex)
            {
                Console.WriteLine($"General error: {ex.Message}");
            }
        }

        /// <summary>
        /// Removes any scheme from the WebSocket server endpoint, runs the procedure with that
        /// endpoint and the PID, and returns the row count reported by ExecuteNonQuery. The count
        /// is -1 when the procedure has SET NOCOUNT ON. Any error is logged and gives 0.
        /// </summary>
        public int UpdateWSConnectedStatus(string webSockServerEP, int pid)
        {
            int rowsAffected = 0;
            try
            {
                // Remove protocol from server endpoint
                string cleanServerEP = RemoveProtocol(webSockServerEP);

                using (SqlCommand cmd = new SqlCommand("spUpdateWSConnectedStatusNewConnsInstance", conn))
                {
                    cmd.CommandType = CommandType.StoredProcedure;
                    // A size of -1 declares the parameter as nvarchar(max), so endpoints of any
                    // length are sent without truncation.
                    cmd.Parameters.Add(new SqlParameter("@WebSockServerEP", SqlDbType.NVarChar, -1)
                    {
                        Value = cleanServerEP
                    });
                    cmd.Parameters.Add(new SqlParameter("@PID", SqlDbType.Int)
                    {
                        Value = pid
                    });

                    NumCalls++;
                    rowsAffected = cmd.ExecuteNonQuery();
                }
            }
            catch (SqlException sqlEx)
            {
                Console.WriteLine($"SQL Error: {sqlEx.Message}");
            }
            catch (Exception ex)
            {
                Console.WriteLine($"General Error: {ex.Message}");
            }

            return rowsAffected;
        }

        private string RemoveProtocol(string webSockServerEP)
        {
            string[] protocols = { "http://", "https://", "ws://", "wss://" };

            foreach (var protocol in protocols)
            {
                if (webSockServerEP.ToLower().StartsWith(protocol))
                {
                    return webSockServerEP.Substring(protocol.Length);
                }
            }

            return webSockServerEP; // Return original if no protocol found
        }

        /// <summary>
        /// Stores a listen socket address for the machine with this UniqueIndx, without the address
        /// checks that UpdateMachineWSConnection applies.
        /// </summary>
        public void UpdateMachineWSConnectionOld(string UniqueIndx, string ListenSocketAddr)
        {
            try
            {
                SqlCommand oCmd = new SqlCommand("spUpdateMachineWSConnection", conn);
                oCmd.CommandType = CommandType.StoredProcedure;
                oCmd.Parameters.Add(new SqlParameter("@UniqueIndx", UniqueIndx));
                oCmd.Parameters.Add(new SqlParameter("@LastUpdated", DateTime.UtcNow));
                oCmd.Parameters.Add(new SqlParameter("@ListenSocketAddr", ListenSocketAddr));
                oCmd.UpdatedRowSource = UpdateRowSource.OutputParameters;

                NumCalls++;
                oCmd.ExecuteScalar();

            }
            catch (SqlException sqlEx)
            {
                Console.WriteLine(sqlEx.Message);
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
            }
        } // public void UpdateMachineWSConnectionOld(string UniqueIndx, string ListenSocketAddr)


        /// <summary>
        /// Inserts the machine row, writes the returned Id back into PC.ID through the ref
        /// parameter, and then records each of its modules against that Id. A null PC does nothing,
        /// and PC.ModulesInfo must be non-null whenever the Id is non-zero.
        /// </summary>
        public void InsertMachine(ref GARNODEXData.cRegistration_S PC)
        {
            if (PC == null)
            {
                return;
            }

            try
            {
                // now update the ID in the Machine, and the references in ModulesOnMachine
                int idInsert = InsertPhysicalClientIntoMachineTable(PC);
                PC.ID = idInsert;

                // An Id of 0 means the procedure gave no usable row, so no module references are
                // written.
                if (idInsert != 0)
                {
                    foreach (var mod in PC.ModulesInfo)
                    {
                        AddReferencesForModulesOnPC(mod, idInsert);
                    }
                } // if ( idInsert != 0 )
            }
            catch (SqlException sqlEx)
            {
                Console.WriteLine(sqlEx.Message);
            }

        } // public void InsertMachine(cRegistration PC)


        /// <summary>
        /// Links one module to one machine. It finds the module's Id in RegisteredModules by
        /// lowercased name and does nothing when the module is not registered. If no
        /// ModulesOnMachines row exists yet for that machine and module, it inserts one; otherwise
        /// it updates the stored averages. In both cases it then writes the module's JSON context
        /// to that row. Every reader is closed before the next command on the shared connection.
        /// </summary>
        private void AddReferencesForModulesOnPC(cModule mod, int idInsert)
        {
            if (mod == null)
            {
                return;
            }

            // ModuleGroupName must be non-null, because it is lowercased before the lookup.
            SqlCommand oRegisteredCmd = new SqlCommand("select Id from RegisteredModules where ModuleBinaryFileName = @ModuleBinaryFileName", conn);
            oRegisteredCmd.Parameters.Add(new SqlParameter("@ModuleBinaryFileName", mod.ModuleGroupName.ToLower()));

            NumCalls++;
            SqlDataReader rdr = oRegisteredCmd.ExecuteReader();

            if (rdr.HasRows == false)
            {
                rdr.Close();
                return;
            }

            // Only the first matching registration is used if the name appears more than once.
            rdr.Read();
            var ID = rdr[0];
            rdr.Close();

            // see if theres an existing entry with the same Machine, module name


            SqlCommand oReferenceCmd = new SqlCommand("select Id from ModulesOnMachines where MachineID = '" + idInsert.ToString() + "' and ModuleID = '" + ID.ToString() + "'", conn);

            NumCalls++;
            rdr = oReferenceCmd.ExecuteReader();

            // Whether a reference row exists decides the branch: insert when it is absent, update
            // the row with Id momInsert when it is present.
            var fExists = rdr.HasRows;


            int momInsert = 0;

            if (fExists)
            {
                rdr.Read();
                momInsert = (int)rdr[0];
            }

            rdr.Close();

            if (fExists == false)
            {

                // OUTPUT inserted.Id makes the insert return the new row's Id as the scalar
                // result. The doubles are formatted with InvariantCulture so the decimal separator
                // is always a period; for example, 1.5 is written as "1.5" even under a culture
                // that writes "1,5".
                SqlCommand oInsertCmd = new SqlCommand("INSERT INTO MODULESONMACHINES (MachineID, ModuleID, AvModuleExecutionTime, StDevModuleExecutionTime, AvModuleProcessorTime, AvModuleRamUseWS, AvModuleRamUsePB ) OUTPUT inserted.Id VALUES('" +
                                                                                                            idInsert.ToString() + "','" + ID.ToString() + "','" +
                                                                                                            mod.AvModuleExecutionTime.ToString(CultureInfo.InvariantCulture) + "','" +
                                                                                                            mod.StDevModuleExecutionTime.ToString(CultureInfo.InvariantCulture) + "','" + mod.AvModuleProcessorTm.ToString(CultureInfo.InvariantCulture) + "','" +
                                                                                                            mod.AvModuleRamUseWS.ToString() + "','" + mod.AvModuleRamUsePB.ToString() + "')", conn);
                oInsertCmd.UpdatedRowSource = UpdateRowSource.OutputParameters;

                NumCalls++;
                int referenceId = (int)oInsertCmd.ExecuteScalar();
                if (referenceId <= 0)
                {
                    Console.WriteLine("couldnt write into ModuleOnMachines table");
                }

                // Now write extra table info ( actually just an extra field)
                oInsertCmd = AddJsonBlob(mod, oInsertCmd, referenceId);
                // Returning here keeps the update below from running on the row that was just
                // inserted.
                return;

            }

            // Module reference is already existing, need to update it with some new data
            SqlCommand oUpdateCmd = new SqlCommand("UPDATE MODULESONMACHINES SET AvModuleExecutionTime = " + mod.AvModuleExecutionTime.ToString(CultureInfo.InvariantCulture) +
                                                                          ",StDevModuleExecutionTime = " + mod.StDevModuleExecutionTime.ToString(CultureInfo.InvariantCulture) +
                                                                          ",AvModuleProcessorTime = " + mod.AvModuleProcessorTm.ToString(CultureInfo.InvariantCulture) +
                                                                          ",AvModuleRamUseWS = " + mod.AvModuleRamUseWS.ToString() +
                                                                          ",AvModuleRamUsePB = " + mod.AvModuleRamUsePB.ToString() +
                                                 " WHERE Id = " + momInsert.ToString(), conn);
            oUpdateCmd.UpdatedRowSource = UpdateRowSource.OutputParameters;

            NumCalls++;
            // This update reuses momInsert, the Id of the existing reference row, as its target;
            // the JSON context is then written to that same row.
            oUpdateCmd.ExecuteScalar();


            oUpdateCmd = AddJsonBlob(mod, oUpdateCmd, momInsert);

        } // private void AddReferencesForModulesOnPC(cModule mod, int idInsert)

        private int InsertPhysicalClientIntoMachineTable(cRegistration_S reg)
        {
            int idInsert;
            // The wired flag is stored with the machine; it depends only on the first adapter in
            // myAdapters.
            bool fHardNetWired = IsHardNetWired(reg.myAdapters);

            List<string> values = new List<string>
            {
                DateTime.UtcNow.ToString(),
                reg.UniqueIndx,
                reg.MachineName,
                reg.IPHostname,
                JsonConvert.SerializeObject(reg.IPAddresses),
                reg.OSVer,
                reg.ProcessorArch,
                reg.PhysicalRam.ToString(),
                reg.ProcessorCount.ToString(),
                reg.ClientVersion,
                reg.ProcessorID,
                reg.Timezone,
                reg.CurrentMachineTime.ToString(),
                reg.RegClientTimeStamp.ToString(),
                JsonConvert.SerializeObject(reg.myAdapters),
                fHardNetWired.ToString(),
                JsonConvert.SerializeObject(reg.myGraphicsCards),
                reg.ListenSocketAddr,
                reg.WSConnected.ToString(),
                reg.OnACPower.ToString(),
                reg.BatteryPerc.ToString(),
                reg.IdleSeconds.ToString(),
                reg.RoundtripLatency.ToString(),
                ((long)(reg.OSRuntime.TotalSeconds)).ToString(),
                reg.RuntimeReceived.ToString(),
                reg.SystemCalcCapability.ToString(),
                reg.GPUCalcCapability.ToString(),
                reg.OutstandingCalls.ToString(),
                reg.ServiceCallsPerHour.ToString(),
                reg.WebSockEndpointServer
            };

            // Eight runtime values are always appended, so the parameter count stays at 38 and the
            // positions stay fixed whether or not runtime data arrived.
            if (reg.RuntimeReceived)
            {
                values.Add(reg.RuntimeData.AvCPU.ToString());
                values.Add(reg.RuntimeData.PercCPUOver80.ToString());
                values.Add(reg.RuntimeData.AvMemAvailable.ToString());
                values.Add(reg.RuntimeData.AvPgSec.ToString());
                values.Add(reg.RuntimeData.PercPgSecOver500.ToString());
                values.Add(reg.RuntimeData.AvDiskQ.ToString());
                values.Add(reg.RuntimeData.PercDiskQOver20.ToString());
                values.Add(reg.RuntimeData.ClientTimeStamp.ToString());
            }
            else
            {
                // Without runtime data, seven zeros ("0" from 0.0.ToString()) and one fixed
                // DateTime fill the runtime positions.
                values.Add(0.0.ToString());
                values.Add(0.0.ToString());
                values.Add(0.0.ToString());
                values.Add(0.0.ToString());
                values.Add(0.0.ToString());
                values.Add(0.0.ToString());
                values.Add(0.0.ToString());
                values.Add(new DateTime(1969, 1, 23).ToString());
            }

            SqlCommand oCmd = CreateExecCommand("spInsertMachine", values);
            oCmd.UpdatedRowSource = UpdateRowSource.OutputParameters;

            NumCalls++;
            // The procedure's scalar must be an int; a null or any other type throws to the
            // caller.
            idInsert = (int)oCmd.ExecuteScalar();
            if (idInsert != 0)
            {
                reg.DBIdentity = idInsert;
            }

            return idInsert;
        } // private int InsertPhysicalClientIntoMachineTable(cRegistration_S reg)


        private SqlCommand CreateExecCommand(string procName, List<string> values)
        {
            SqlCommand cmd = new SqlCommand();
            List<string> paramNames = new List<string>();

            for (int i = 0; i < values.Count; i++)
            {
                string paramName = "@p" + i.ToString();
                paramNames.Add(paramName);
                cmd.Parameters.Add(new SqlParameter(paramName, values[i] ?? ""));
            }

            // CommandType is left at its default of Text, because the procedure call is written
            // out as an exec statement.
            cmd.CommandText = "exec " + procName + " " + string.Join(",", paramNames);
            cmd.Connection = conn;

            return cmd;
        } // private SqlCommand CreateExecCommand(string procName, List<string> values)


        /// <summary>
        /// Only the first adapter decides the result, because the loop breaks after one check. For
        /// example, [Wi-Fi, Ethernet with gateway] gives false because the Wi-Fi adapter comes
        /// first. A null or empty list gives false.
        /// </summary>
        private static bool IsHardNetWired(List<NetAdapters> myAdapters)
        {
            bool retVal = false;
            // Only works with one net adapter
            if (myAdapters == null || myAdapters.Count == 0)
                return retVal;

            foreach (var adapter in myAdapters)
            {
                retVal = IsSingleAdapterHardNet(adapter);
                break; // single break to cover if there was more than one
            }

            return retVal;
        } // private static bool IsHardNetWired(List<NetAdapters> myAdapters)


        /// <summary>
        /// The same first-adapter rule, applied to adapters supplied as a JSON string. Malformed
        /// JSON throws from Newtonsoft, and an empty array gives false.
        /// </summary>
        private static bool IsHardNetWired(string myAdapters)
        {
            bool retVal = false;

            List<NetAdapters>? theseAdapters = JsonConvert.DeserializeObject<List<NetAdapters>>(myAdapters);
            if (theseAdapters == null || theseAdapters.Count == 0)
                return retVal;

            foreach (var adapter in theseAdapters)
            {
                retVal = IsSingleAdapterHardNet(adapter);
                break; // single break to cover if there was more than one
            }

            return retVal;
        } // private static bool IsHardNetWired(string myAdapters)


        /// <summary>
        /// Returns true only when the adapter is one of the eight listed wired interface types and
        /// has at least one gateway address. For example, Ethernet with no gateway gives false, and
        /// Wireless80211 with a gateway gives false.
        /// </summary>
        public static bool IsSingleAdapterHardNet(NetAdapters adapter)
        {
            var retVal = false;

            if (adapter.NetType == System.Net.NetworkInformation.NetworkInterfaceType.Ethernet ||
                        adapter.NetType == System.Net.NetworkInformation.NetworkInterfaceType.Atm ||
                        adapter.NetType == System.Net.NetworkInformation.NetworkInterfaceType.Ethernet3Megabit ||
                        adapter.NetType == System.Net.NetworkInformation.NetworkInterfaceType.FastEthernetFx ||
                        adapter.NetType == System.Net.NetworkInformation.NetworkInterfaceType.FastEthernetT ||
                        adapter.NetType == System.Net.NetworkInformation.NetworkInterfaceType.Fddi ||
                        adapter.NetType == System.Net.NetworkInformation.NetworkInterfaceType.GigabitEthernet ||
                        adapter.NetType == System.Net.NetworkInformation.NetworkInterfaceType.IPOverAtm)
            {
                if (adapter.GatewayAddresses.Length > 0)
                {
                    return true;
                }
            }


            return (retVal);
        }


        /// <summary>
        /// Only when mod has a JsonBlob does it run a parameterized UPDATE that sets
        /// JsonBlobContext and JsonValidationParm on the ModulesOnMachines row with Id momInsert;
        /// that new command is then returned. Otherwise it returns the command it was given,
        /// unchanged. This call does not add to NumCalls.
        /// </summary>
        private SqlCommand AddJsonBlob(cModule? mod, SqlCommand command, int momInsert)
        {
            if (mod?.JsonBlob != null)
            {
                // A JSON string that stays invalid after correction comes back as null and is then
                // written as NULL.
                string correctedJson = CorrectJsonString(mod.JsonBlob);

                // The table is named with its database and schema, so the update targets MYCS
                // whatever database the connection currently uses.
                command = new SqlCommand(@"UPDATE [MYCS].[dbo].[ModulesOnMachines]
                         SET [JsonBlobContext] = @JsonBlobContext,
                             [JsonValidationParm] = @JsonValidationParm
                         WHERE [Id] = @Id", conn);

                command.Parameters.AddWithValue("@Id", momInsert);
                // The (object) cast lets ?? combine a string with DBNull.Value, which would not
                // compile between the two types alone.
                command.Parameters.AddWithValue("@JsonBlobContext", (object)correctedJson ?? DBNull.Value);
                command.Parameters.AddWithValue("@JsonValidationParm", mod.JsonValidationParam);

                // Zero rows affected means no ModulesOnMachines row has that Id.
                if (command.ExecuteNonQuery() == 0)
                {
                    Console.WriteLine("Unable to write JsonBlob");
                }

            }
            return command;
        } // private SqlCommand AddJsonBlob(cModule? mod, SqlCommand command, int momInsert)


        /// <summary>
        /// Returns the string unchanged when it is already valid JSON. Otherwise it replaces every
        /// doubled quote with a single quote and tries again; for example, {""a"":1} becomes
        /// {"a":1}, which parses. Valid JSON with an empty string, such as {"a":""}, passes the
        /// first parse and is never altered. It returns null when the replaced text is still
        /// invalid.
        /// </summary>
        private static string CorrectJsonString(string json)
        {
            try
            {
                // Test to see if the original is valid
                JsonDocument.Parse(json);

                return json;
            }
            catch (System.Text.Json.JsonException)
            {
                // If original is broken, blindly replace to try something
                string correctedJson = json.Replace("\"\"", "\"");

                // The second parse decides whether the replaced text is kept or rejected.
                try
                {
                    // Test to see if changed is valid
                    JsonDocument.Parse(correctedJson);

                    return correctedJson;
                }
                catch (System.Text.Json.JsonException ex)
                {
                    Console.WriteLine("Failed to correct JSON: " + ex.Message);
                    return null;
                }
            }
        } // private string CorrectJsonString(string json)


        /// <summary>
        /// Counts the RegisteredModules rows on a connection of its own. A failed open returns 0,
        /// which looks the same as an empty table. A SqlException from the query itself is not
        /// caught and reaches the caller.
        /// </summary>
        public static int GetRegisteredModulesRowCount()
        {
            using (SqlConnection conn = new SqlConnection(ConnString))
            {
                try
                {
                    conn.Open();
                }
                catch (SqlException e)
                {
                    System.Console.WriteLine("Error opening connection: " + e.Message);
                    return 0;
                }

                using (SqlCommand command = new SqlCommand("SELECT COUNT(*) FROM RegisteredModules", conn))
                {
                    if (conn.State != System.Data.ConnectionState.Open)
                    {
                        conn.Open();
                    }

                    // COUNT(*) returns an int, so the cast matches the scalar's type.
                    return (int)command.ExecuteScalar();
                }
            }
        } // public static int GetRegisteredModulesRowCount()


    } // public class GARNODEXDataLayer
} // namespace TelviNix
