/*
 * Keeps the start and end times of passports in an ODBC database in step with the listings from an
 * STP client. Main walks forward one day at a time from a fixed start date and waits until both
 * sides answer before each day. For each listed passport whose number is from 91 to 94, it fetches
 * the passport and looks up its row. If there is no row, it appends the passport's times to a text
 * file. If the stored times are missing or differ, it writes the new ones. SybaseBD shares one
 * connection object that each method opens and closes, so CreateDbConnection must run before any
 * other call.
 */
using DataClients;
using System;
using System.Data.Common;
using System.Data.Odbc;
using System.IO;
using System.Threading;

namespace Korp90TimePasport
{
    internal class Program
    {
        static void Main(string[] args)
        {
            SybaseBD.CreateDbConnection();
            STPClient stpClient = new STPClient();

            Console.WriteLine("Start PasportTime Korp90");

            // The scan starts on this day and moves one day per pass, keeping its time of day
            // until the reset below.
            DateTime fromDate = new DateTime(2001, 02, 21);
            while (!SybaseBD.CheckConnection()) Thread.Sleep(loopTime);
            while (true)
            {
                bool check = true;
                while (check)
                {
                    // Repeats every loopTime milliseconds until both the database and the STP
                    // client accept a connection.
                    check = !(SybaseBD.CheckConnection() && stpClient.CheckConnection());
                    if (check) Thread.Sleep(loopTime);
                }
                Console.WriteLine("Check date: " + fromDate.ToString("yyyy.MM.dd"));
                (string name, string link)[] arr;
                // A listing that fails is asked for again, the same day, once both sides answer.
                try { arr = stpClient.GetListPasport(fromDate); }
                catch { continue; }
                foreach ((string name, string link) in arr)
                {
                    // Only names with a hyphen are considered, and the text after the first hyphen
                    // must be an integer, so "X-92" and "X-92-1" both give 92.
                    if (!name.Contains('-')) continue;
                    if (int.TryParse(name.Split('-')[1], out int number))
                    {
                        if (number >= 91 && number <= 94)
                        {
                            Console.WriteLine("Find: " + name);
                            Pasport pasport = stpClient.GetPasport(link);
                            // A database error also gives exist = false, so such a passport is
                            // written to the file as if it had no row.
                            DBPasport curTimePasport = SybaseBD.FindPasport(name);
                            if (!curTimePasport.exist)
                            {
                                Console.WriteLine("Pasport " + name + " not exist in DB.");
                                try
                                {
                                    // The file is opened for appending in the working directory,
                                    // so lines from earlier runs are kept; each line holds the
                                    // name, start and end separated by tabs.
                                    using (StreamWriter writer = new StreamWriter(Directory.GetCurrentDirectory() + "/NotExistedPlav.txt", true))
                                    {
                                        writer.WriteLine(name + "\t" +
                                            pasport.time_start.ToString("yyyy-MM-dd HH:mm:ss.f") + "\t" +
                                            pasport.time_end.ToString("yyyy-MM-dd HH:mm:ss.f"));
                                    }
                                }
                                catch (Exception e)
                                {
                                    Console.WriteLine("Can't write to file information:" + e.Message);
                                }
                            }
                            else
                            {

                                // A NULL column counts as different, so any pasport whose stored
                                // start is empty gets filled in.
                                if (!curTimePasport.d_beg.HasValue || curTimePasport.d_beg.Value != pasport.time_start)
                                {
                                    Console.WriteLine("Update " + name + " timeStart:");
                                    Console.WriteLine("\t" + curTimePasport.d_beg.ToString() + " -> " + pasport.time_start.ToString());
                                    SybaseBD.UpdateTimeStart(name, pasport.time_start);
                                }
                                if (!curTimePasport.d_end.HasValue || curTimePasport.d_end.Value != pasport.time_end)
                                {
                                    Console.WriteLine("Update " + name + " timeEnd:");
                                    Console.WriteLine("\t" + curTimePasport.d_end.ToString() + " -> " + pasport.time_end.ToString());
                                    SybaseBD.UpdateTimeEnd(name, pasport.time_end);
                                }
                            }
                            Console.WriteLine("End work with " + name);
                        }
                    }
                }
                fromDate = fromDate.AddDays(1);
                // The pause happens only once the next day is past the current time and falls on
                // another calendar day. For example, at 01:00 on the 5th the reset gives 23:00 on
                // the 4th; after that day the value is 23:00 on the 5th, later than now but on the
                // same day, so the 5th is scanned at once without a pause.
                if (fromDate > DateTime.Now && fromDate.Day != DateTime.Now.Day)
                {
                    Console.WriteLine("Wait 5 minutes");
                    fromDate = DateTime.Now.AddHours(-2); // исправление, связано с работой с часовыми поясами
                    Thread.Sleep(1000 * 60 * 5);
                }
            }
        }

        /// <summary>
        /// Delay in milliseconds between connection checks.
        /// </summary>
        private static int loopTime = 5000;
    }

    static class SybaseBD
    {
        private static OdbcConnection dbConnect;

        /// <summary>
        /// Table used by every query and update below.
        /// </summary>
        private const string db_name = "KORP_90.Tab_korp_90";

        /// <summary>
        /// Opens and then closes the shared connection, returning true only if Open succeeded; the
        /// error message is printed on failure.
        /// </summary>
        public static bool CheckConnection()
        {
            try
            {
                dbConnect.Open();
            }
            catch (Exception e)
            {
                Console.Write("Can't connection to DB: ");
                Console.WriteLine(e.Message);
                return false;
            }
            finally
            {
                dbConnect.Close();
            }
            return true;
        }

        public static void CreateDbConnection()
        {
            // The connection string is read from the KORP90_DB environment variable, with a
            // built-in default when it is unset.
            dbConnect = new OdbcConnection(Environment.GetEnvironmentVariable("KORP90_DB") ?? "Driver={SQL Anywhere 12};UID=asutp;PWD=<password>;DBN=ceh32;HOST=10.10.45.3:2638;");
        }

        /// <summary>
        /// Returns a DBPasport for the given nplav: exist is true only when a row was found, and
        /// each date stays null when its column is NULL. A failed query is printed and yields the
        /// default object, just like a missing row.
        /// </summary>
        public static DBPasport FindPasport(string nPlav)
        {
            DBPasport pasport = new DBPasport();
            try
            {
                dbConnect.Open();
                using (OdbcCommand cmd = dbConnect.CreateCommand())
                {
                    cmd.CommandText = $"select top 1 d_beg,d_end from {SybaseBD.db_name} where nplav=?";
                    cmd.Parameters.AddWithValue("nplav", nPlav);
                    using (OdbcDataReader reader = cmd.ExecuteReader())
                    {
                        if (reader.Read())
                        {
                            pasport.exist = true;
                            // The dates are read only when the result columns come back under the
                            // expected names.
                            if (reader.GetName(0) == "d_beg" && reader.GetName(1) == "d_end")
                            {
                                if(!reader.IsDBNull(0)) pasport.d_beg = reader.GetDateTime(0);
                                if (!reader.IsDBNull(1)) pasport.d_end = reader.GetDateTime(1);
                            }
                        }
                        reader.Close();
                    }
                    cmd.Dispose();
                }
            }
            catch (Exception e)
            {
                Console.Write("Error while search pasport in DB: ");
                Console.WriteLine(e.Message);
            }
            finally
            {
                dbConnect.Close();
            }
            return pasport;
        }

        /// <summary>
        /// Returns the latest d_beg in the table, or null when the table is empty, the top value is
        /// NULL, or the query fails.
        /// </summary>
        public static DateTime? LastDate()
        {
            DateTime? result = null;
            try
            {
                dbConnect.Open();
                using (OdbcCommand cmd = dbConnect.CreateCommand())
                {
                    cmd.CommandText = $"select top 1 d_beg from {SybaseBD.db_name} order by d_beg desc";
                    using (OdbcDataReader reader = cmd.ExecuteReader())
                    {
                        if (reader.Read())
                        {
                            if (reader.GetName(0) == "d_beg")
                            {
                                if (!reader.IsDBNull(0))
                                {
                                    DateTime temp = reader.GetDateTime(0);
                                    // result is still null here, so this always takes temp.
                                    result = result == null ? temp : result.Value < temp ? temp : result;
                                }
                            }
                        }
                        reader.Close();
                    }
                    cmd.Dispose();
                }
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
            }
            finally
            {
                dbConnect.Close();
            }
            return result;
        }

        /// <summary>
        /// Sets d_beg for the given nplav and returns true only when exactly one row changed. A
        /// failure is printed and returns false.
        /// </summary>
        public static bool UpdateTimeStart(string nplav, DateTime start)
        {
            int rows = 0;
            try
            {
                dbConnect.Open();
                using (OdbcCommand cmd = dbConnect.CreateCommand())
                {
                    cmd.CommandText = $"update {db_name} set d_beg=? where nplav=?";
                    // The ODBC markers are positional, so the parameters must be added in the same
                    // order as the ? marks: date first, then nplav. The date is sent as text with
                    // one fractional digit.
                    cmd.Parameters.AddWithValue("d_beg", start.ToString("yyyy-MM-dd HH:mm:ss.f"));
                    cmd.Parameters.AddWithValue("nplav", nplav);
                    rows = cmd.ExecuteNonQuery();
                    cmd.Dispose();
                }
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
            }
            finally
            {
                dbConnect.Close();
            }
            if (rows == 1) return true;
            return false;
        }

        /// <summary>
        /// Same as UpdateTimeStart, but writes d_end.
        /// </summary>
        public static bool UpdateTimeEnd(string nplav, DateTime end)
        {
            int rows = 0;
            try
            {
                dbConnect.Open();
                using (OdbcCommand cmd = dbConnect.CreateCommand())
                {
                    cmd.CommandText = $"update {db_name} set d_end=? where nplav=?";
                    cmd.Parameters.AddWithValue("d_end", end.ToString("yyyy-MM-dd HH:mm:ss.f"));
                    cmd.Parameters.AddWithValue("nplav", nplav);
                    rows = cmd.ExecuteNonQuery();
                    cmd.Dispose();
                }
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
            }
            finally
            {
                dbConnect.Close();
            }
            if (rows == 1) return true;
            return false;
        }
    }

    /// <summary>
    /// Result of FindPasport: exist is false and both dates are null until a row is read.
    /// </summary>
    class DBPasport
    {
        public bool exist = false;
        public DateTime? d_beg = null;
        public DateTime? d_end = null;
    }
}
