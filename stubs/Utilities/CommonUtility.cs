// Stand-in for the host's common utilities: secure strings, SQL ALTER text, debug-log requests, directory and JSON option helpers.
using System.Net;
using System.Security;
using System.Text.Json;
using System.Text.Json.Serialization;
using Torritix.DordeTor.Client.DomainModel.Iot;

namespace Torritix.DordeTor.Client.Utilities
{
    public static class CommonUtility
    {
        public static string GetValueFromSecureString(SecureString value)
        {
            return value == null ? null : new NetworkCredential(string.Empty, value).Password;
        }

        /// <summary>E.g. (T, C, Add, Boolean) → "ALTER TABLE T ADD COLUMN C BOOLEAN".</summary>
        public static string GenerateAlterSqlQuery(string tableName, string columnName, AlterSqlCommandType command, AlterSqlDataType dataType)
        {
            return $"ALTER TABLE {tableName} {command.ToString().ToUpperInvariant()} COLUMN {columnName} {dataType.ToString().ToUpperInvariant()}";
        }

        /// <summary>A new debug-log upload request; the caller fills it in.</summary>
        public static DebugLogsRequest GetDebugLogInfo(EDebugLogType logType)
        {
            return new DebugLogsRequest();
        }
    }

    public static class DirectoryUtility
    {
        /// <summary>Deletes the files directly in the directory; subdirectories stay.</summary>
        public static void DeleteFilesInDirectory(string directoryPath)
        {
            foreach (string file in Directory.GetFiles(directoryPath))
            {
                File.Delete(file);
            }
        }
    }

    public static class JsonSerializerOptionsUtility
    {
        /// <summary>Options for command payloads: names in any case, enums by name or number, numbers also from strings.</summary>
        public static JsonSerializerOptions JsonPropertySerializeOptions()
        {
            return new JsonSerializerOptions
            {
                PropertyNameCaseInsensitive = true,
                NumberHandling = JsonNumberHandling.AllowReadingFromString,
                Converters = { new JsonStringEnumConverter() }
            };
        }
    }
}
