using System;
using System.IO;
using System.Text.RegularExpressions;
using AutoMapper;
using Gardanix.Galileo.Library.Logging;
using Gardanix.Galileo.Repository;
using Npgsql;

namespace Gardanix.Tests.Repository
{
    /// <summary>
    /// The EndOfLineDb tables, made from the shipped EndOfLineDb.sql in a fresh schema dbo of the
    /// PostgreSQL test database that .ci/run starts (PGHOST, PGPORT, PGUSER, PGPASSWORD,
    /// PGDATABASE, with its values as defaults), and the start-up the program does before using
    /// the repositories.
    /// </summary>
    public class EndOfLineDatabase
    {
        public static readonly string ConnectionString =
            $"Host={Env("PGHOST", "127.0.0.1")};Port={Env("PGPORT", "5432")};Username={Env("PGUSER", "postgres")};" +
            $"Password={Env("PGPASSWORD", "postgres")};Database={Env("PGDATABASE", "gardanix_test")};Search Path=dbo";

        private static string Env(string name, string fallback)
        {
            return Environment.GetEnvironmentVariable(name) ?? fallback;
        }

        public EndOfLineDatabase()
        {
            var ddl = File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Repository", "EndOfLineDb.sql"));
            // T-SQL type names that PostgreSQL spells differently.
            ddl = Regex.Replace(ddl, @"INT IDENTITY\(1,1\)", "SERIAL");
            ddl = Regex.Replace(ddl, @"N?VARCHAR\(MAX\)", "TEXT");
            ddl = Regex.Replace(ddl, @"\bNVARCHAR\b", "VARCHAR");
            ddl = Regex.Replace(ddl, @"VARBINARY\(MAX\)", "BYTEA");
            ddl = Regex.Replace(ddl, @"\bUNIQUEIDENTIFIER\b", "UUID");
            ddl = Regex.Replace(ddl, @"\bDATETIME2\b", "TIMESTAMP");
            ddl = Regex.Replace(ddl, @"\bBIT\b", "BOOLEAN");
            Execute("DROP SCHEMA IF EXISTS dbo CASCADE; CREATE SCHEMA dbo;\n" + ddl);

            PetaPocoRepositoryInitializer.Initialize();
            // The maps the program's AutoMapperConfig makes for the checklist repository.
            Mapper.CreateMap<ChecklistQuestionFilterRuleSet, FullChecklistQuestionFilterRuleSet>().ReverseMap();
            Mapper.CreateMap<FullChecklistQuestion, ChecklistQuestion>();
        }

        public void Execute(string sql)
        {
            using (var connection = new NpgsqlConnection(ConnectionString))
            using (var command = new NpgsqlCommand(sql, connection))
            {
                connection.Open();
                command.ExecuteNonQuery();
            }
        }
    }
}
