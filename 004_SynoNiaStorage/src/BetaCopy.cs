using System.Text.Json.Nodes;
using Microsoft.Data.Sqlite;

namespace SynoNia.Storage
{
    /// <summary>Hands the stable's settings to one beta.</summary>
    ///
    /// <remarks>
    /// The copy is <c>VACUUM INTO</c>: it reads the database in one consistent moment and
    /// writes a whole, tidy file, so neither the stable nor the beta is ever asked to share
    /// one open database.
    ///
    /// What a beta does not get is sign-ins. The Twitch sign-in is taken out of the copy, so
    /// the beta logs in the way it is meant to.
    /// </remarks>
    public static class BetaCopy
    {
        /// <summary>Puts a copy of <paramref name="sourceDb"/> where a beta's settings live.</summary>
        /// <remarks>Throws if the beta already has settings there.</remarks>
        public static void CopyDatabase(string sourceDb, string targetDb)
        {
            // Refusing here keeps a beta's own settings from being overwritten; VACUUM INTO would
            // also fail on a file that is already there.
            if (File.Exists(targetDb))
            {
                throw new IOException("the beta has settings already: " + targetDb);
            }

            // VACUUM INTO does not make folders, so the beta's folder has to exist first.
            Directory.CreateDirectory(Path.GetDirectoryName(targetDb)!);
            // Read-only and unpooled: the stable's file is never written, and no handle to it is
            // kept after the copy.
            var source = new SqliteConnectionStringBuilder { DataSource = sourceDb, Mode = SqliteOpenMode.ReadOnly, Pooling = false };
            using (var connection = new SqliteConnection(source.ToString()))
            {
                connection.Open();
                using var command = connection.CreateCommand();
                // The target is passed as a parameter, so a path with quotes in it needs no
                // escaping.
                command.CommandText = "VACUUM INTO $f;";
                command.Parameters.AddWithValue("$f", targetDb);
                command.ExecuteNonQuery();
            }

            // The sign-ins are taken out only after the whole copy is written, on the beta's file,
            // never on the stable's.
            LeaveOutSharedSignIns(targetDb);
            // Unpooled connections should leave nothing open; this also drops any pooled handle,
            // so the new file is free to move or open.
            SqliteConnection.ClearAllPools();
        }

        /// <summary>Empties the Twitch sign-in in the copy's stream settings and takes the
        /// resume document out of the copy.</summary>
        private static void LeaveOutSharedSignIns(string db)
        {
            var builder = new SqliteConnectionStringBuilder { DataSource = db, Mode = SqliteOpenMode.ReadWrite, Pooling = false };
            using var connection = new SqliteConnection(builder.ToString());
            connection.Open();

            using (var read = connection.CreateCommand())
            {
                read.CommandText = "SELECT json FROM docs WHERE name = $n;";
                read.Parameters.AddWithValue("$n", "stream");
                string? json = read.ExecuteScalar() as string;
                // A missing stream row or one that is not a JSON object is left as it is; the
                // resume row below is still removed.
                if (json is not null && JsonNode.Parse(json) is JsonObject stream)
                {
                    foreach (string field in new[] { "TwitchEnc", "TwitchUserId", "TwitchLogin", "TwitchName" })
                    {
                        // The fields are kept but set empty rather than removed, so the copy has
                        // every field the stable had.
                        stream[field] = "";
                    }

                    using var write = connection.CreateCommand();
                    write.CommandText = "UPDATE docs SET json = $j WHERE name = $n;";
                    write.Parameters.AddWithValue("$j", stream.ToJsonString());
                    write.Parameters.AddWithValue("$n", "stream");
                    write.ExecuteNonQuery();
                }
            }

            // This runs whether or not there was a stream row.
            using var drop = connection.CreateCommand();
            drop.CommandText = "DELETE FROM docs WHERE name = $n;";
            drop.Parameters.AddWithValue("$n", "resume");
            drop.ExecuteNonQuery();
        }
    }
}
