/*
 * Loads the translated texts for one language from the get_texts_translations database function
 * into a dictionary keyed by TextsEnum.
 */
using CloudantService.Domain.Enum;
using CloudantService.Infrastructure.Util;
using Npgsql;
using System;
using System.Collections.Generic;

namespace CloudantService.Domain.Repository
{
    public class TextsRepository : NpgsqlBaseRepository
    {
        public Dictionary<TextsEnum, string> GetTranslationsByLanguage(string language)
        {
            Dictionary<TextsEnum, string> translationsDictionary = new Dictionary<TextsEnum, string>();
            string connectionString = GetConnectionString("WorkFlow");
            using (NpgsqlConnection conn = new NpgsqlConnection(connectionString))
            {
                try
                {
                    conn.Open();

                    using (NpgsqlCommand command = conn.CreateCommand())
                    {
                        command.CommandText = "select * from get_texts_translations(@language)";
                        // A null language is sent as an empty string, so the function always
                        // receives a text argument.
                        command.Parameters.AddWithValue("language", language ?? "");
                        NpgsqlDataReader dataReader = command.ExecuteReader(System.Data.CommandBehavior.Default);
                        while (dataReader.Read())
                        {
                            // A name that does not parse as a TextsEnum is skipped. When a key
                            // repeats, the first translation read is kept and later ones are
                            // ignored, so unknown or repeated rows never throw.
                            if (TextsEnum.TryParse<TextsEnum>(dataReader.GetString(0), out var key) &&
                                !translationsDictionary.ContainsKey(key))
                            {
                                translationsDictionary.Add(key, dataReader.GetString(1));
                            }
                        }
                    }
                }
                catch (PostgresException e)
                {
                    // The failure is logged first, then rethrown as a plain Exception with the
                    // original attached.
                    LogUtil.WriteLine("Error querying database for translations: " + e.Message);
                    throw new Exception("Error querying database for translations", e);
                }
                finally
                {
                    CloseResources(conn);
                }
            }
            return translationsDictionary;
        }
    }
}
