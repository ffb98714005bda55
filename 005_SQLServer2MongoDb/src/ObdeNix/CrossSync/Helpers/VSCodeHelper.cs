/*
 * Writes C# snippets into a vscode_temp folder under the application base directory and opens them
 * in VS Code by running "code" through cmd. Each Create...File method wraps a caller-supplied
 * method header and body in the same block of using directives and a named class, then passes the
 * text to CreateFile, which writes "<name>.cs" and returns its full path. GetFileContent later
 * reads such a file back and returns the body between the braces that follow a given key. One
 * shared instance is exposed through Instance, and the only state it holds is the root path.
 */
using MongoDB.Driver;
using Newtonsoft.Json;
using ObdeNix.Common.Base;
using ObdeNix.CrossSync.Models;
using ObdeNix.CrossSync.ViewModels;
using System;
using System.IO;
using System.Text;

namespace ObdeNix.CrossSync.Helpers
{
    public class VSCodeHelper
    {
        /// <summary>
        /// Set once from the base directory. CreateRootDir builds on this field, while OpenVSCode
        /// and OpenFile rebuild the same folder path from the base directory themselves.
        /// </summary>
        private string rootPath;
        /// <summary>
        /// Backing field for Instance; it stays null until Instance is first read.
        /// </summary>
        private static VSCodeHelper _instance;

        public VSCodeHelper()
        {
            rootPath = AppDomain.CurrentDomain.BaseDirectory;
        }

        /// <summary>
        /// Every Create...File call passes through here, so the folder exists before any file is
        /// written into it.
        /// </summary>
        private string CreateRootDir()
        {
            string TempDir = Path.Combine(rootPath, "vscode_temp");
            if (!Directory.Exists(TempDir))
            {
                Directory.CreateDirectory(TempDir);
            }
            return TempDir;
        }

        public string CreateFile(string content, string fileName)
        {
            string TempDir = CreateRootDir();

            // ".cs" is added here, so callers pass bare names. An existing file with the same name
            // is overwritten by WriteAllText.
            string filePath = Path.Combine(TempDir, fileName + ".cs");

            File.WriteAllText(filePath, content);

            return filePath;
        }

        public void OpenVSCode()
        {
            // The quotes keep a base directory that contains spaces as a single argument, and "/c"
            // makes cmd exit after it starts the command. This opens the whole folder rather than
            // a single file.
            string cmd = "code \"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "vscode_temp") + "\"";
            System.Diagnostics.Process.Start("cmd.exe", "/c " + cmd);
        }

        public void OpenFile(string fileName)
        {
            // fileName is used exactly as given, so it must include the ".cs" that CreateFile
            // added for the path to match a written file.
            string cmd = "code \"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "vscode_temp", fileName) + "\"";
            System.Diagnostics.Process.Start("cmd.exe", "/c " + cmd);
        }

        public string CreateConvertFuntionFile(string header, string content, 
            string fieldName, Guid queryId)
        {
            // Built from the field name and the GUID's default text form, such as
            // "convert_function_Price_<guid>". Calling again with the same pair rewrites the same
            // file.
            string name = "convert_function_" + fieldName + "_"
                + queryId.ToString();

            var sb = new StringBuilder();

            sb.AppendLine("using System;");
            sb.AppendLine("using System.Text;");
            sb.AppendLine("using System.Linq;");
            sb.AppendLine("using System.Threading;");
            sb.AppendLine("using System.Threading.Tasks;");
            sb.AppendLine("using MongoDB.Bson;");
            sb.AppendLine("using MongoDB.Driver;");
            sb.AppendLine("using System.Collections.Generic;");
            sb.AppendLine("using System.Collections.ObjectModel;");
            sb.AppendLine("using Newtonsoft.Json;");
            sb.AppendLine("using System.Xml;");
            sb.AppendLine("using System.Dynamic;");
            sb.AppendLine("using System.Drawing;\n");

            sb.AppendLine("public class Converter");
            sb.AppendLine("{");

            // These are declared as null so the pasted body can refer to the names and still
            // compile; nothing in the generated file assigns them.
            sb.AppendLine("\tprivate IMongoCollection<BsonDocument> Collection = null;");
            sb.AppendLine("\tprivate IMongoDatabase MongoDb = null;");
            sb.AppendLine("\tprivate string SrcConnection = null;");
            sb.AppendLine("\tprivate string DstConnection = null;\n");

            sb.Append("\t");
            // Changes the listed parameter types to dynamic, because the generated file declares
            // none of those model types. Only these exact spellings and parameter names match, so
            // a header ending in ", SQLServerRowData rowData)" becomes ", dynamic rowData)" and
            // anything else passes through unchanged.
            sb.Append(header
                .Replace(", SQLServerRowData rowData)", ", dynamic rowData)")
                .Replace(", SQLServerRowData rowData,", ", dynamic rowData,")
                .Replace("(SQLServerRowData rowData)", "(dynamic rowData)")
                .Replace(", SubQueryData subQuery)", ", dynamic subQuery)")
                .Replace(", DataQueryData dataQuery)", ", dynamic dataQuery)")
                .Replace(", List<DataQueryData> dataQueries)", ", List<dynamic> dataQueries)")
                .Replace(", List<SubQueryData> subQueries)", ", List<dynamic> subQueries)"));
            sb.Append("\n\t{\n");
            // The body follows two tabs, which indent only its first line; any later lines keep
            // whatever indentation the content already has.
            sb.Append("\t\t" + content + "\n");
            sb.Append("\t}\n");
            sb.Append("}\n");

            return CreateFile(sb.ToString(), name);
        }

        public string CreateCheckInsertUpdateFile(string header, string content,
            string fieldName, Guid queryId)
        {
            // Uses the "checker_" prefix so these files never collide with converter files for the
            // same field and query.
            string name = "checker_" + fieldName + "_"
                + queryId.ToString();

            var sb = new StringBuilder();

            sb.AppendLine("using System;");
            sb.AppendLine("using System.Text;");
            sb.AppendLine("using System.Linq;");
            sb.AppendLine("using System.Threading;");
            sb.AppendLine("using System.Threading.Tasks;");
            sb.AppendLine("using MongoDB.Bson;");
            sb.AppendLine("using MongoDB.Driver;");
            sb.AppendLine("using System.Collections.Generic;");
            sb.AppendLine("using System.Collections.ObjectModel;");
            sb.AppendLine("using Newtonsoft.Json;");
            sb.AppendLine("using System.Xml;");
            sb.AppendLine("using System.Dynamic;");
            sb.AppendLine("using System.Drawing;\n");


            sb.AppendLine("public class Checker");
            sb.AppendLine("{");

            sb.AppendLine("\tprivate IMongoCollection<BsonDocument> Collection = null;");
            sb.AppendLine("\tprivate IMongoDatabase MongoDb = null;");
            sb.AppendLine("\tprivate string SrcConnection = null;");
            sb.AppendLine("\tprivate string DstConnection = null;\n");

            sb.Append("\t");
            // Same rewriting as the converter, but for a parameter named sqlData. The
            // comma-prefixed form is replaced first; the bare "SQLServerRowData sqlData," form
            // then catches a leading parameter, so "(SQLServerRowData sqlData, int n)" becomes
            // "(dynamic sqlData, int n)".
            sb.Append(header
                .Replace(", SQLServerRowData sqlData)", ", dynamic sqlData)")
                .Replace(", SQLServerRowData sqlData,", ", dynamic sqlData,")
                .Replace("SQLServerRowData sqlData,", "dynamic sqlData,")
                .Replace("(SQLServerRowData sqlData)", "(dynamic sqlData)")
                .Replace(", SubQueryData subQuery)", ", dynamic subQuery)")
                .Replace(", DataQueryData dataQuery)", ", dynamic dataQuery)")
                .Replace(", List<DataQueryData> dataQueries)", ", List<dynamic> dataQueries)")
                .Replace(", List<SubQueryData> subQueries)", ", List<dynamic> subQueries)"));
            sb.Append("\n\t{\n");
            sb.Append("\t\t" + content + "\n");
            sb.Append("\t}\n");
            sb.Append("}\n");

            return CreateFile(sb.ToString(), name);
        }

        public string CreateCheckUpdateFile(string header, string content,
            Guid queryId)
        {
            // The name depends only on queryId, so each query has exactly one check-update file.
            string name = "check_update_" + queryId.ToString();

            var sb = new StringBuilder();

            sb.AppendLine("using System;");
            sb.AppendLine("using System.Text;");
            sb.AppendLine("using System.Linq;");
            sb.AppendLine("using System.Threading;");
            sb.AppendLine("using System.Threading.Tasks;");
            sb.AppendLine("using MongoDB.Bson;");
            sb.AppendLine("using MongoDB.Driver;");
            sb.AppendLine("using System.Collections.Generic;");
            sb.AppendLine("using System.Collections.ObjectModel;");
            sb.AppendLine("using Newtonsoft.Json;");
            sb.AppendLine("using System.Xml;");
            sb.AppendLine("using System.Dynamic;");
            sb.AppendLine("using System.Drawing;\n");

            sb.AppendLine("public class CheckUpdate");
            sb.AppendLine("{");

            sb.AppendLine("\tprivate IMongoCollection<BsonDocument> Collection = null;");
            sb.AppendLine("\tprivate IMongoDatabase MongoDb = null;");
            sb.AppendLine("\tprivate string SrcConnection = null;");
            sb.AppendLine("\tprivate string DstConnection = null;\n");

            sb.Append("\t");
            // Same replacement list as CreateCheckInsertUpdateFile, wrapped here in a class named
            // CheckUpdate.
            sb.Append(header
                .Replace(", SQLServerRowData sqlData)", ", dynamic sqlData)")
                .Replace(", SQLServerRowData sqlData,", ", dynamic sqlData,")
                .Replace("SQLServerRowData sqlData,", "dynamic sqlData,")
                .Replace("(SQLServerRowData sqlData)", "(dynamic sqlData)")
                .Replace(", SubQueryData subQuery)", ", dynamic subQuery)")
                .Replace(", DataQueryData dataQuery)", ", dynamic dataQuery)")
                .Replace(", List<DataQueryData> dataQueries)", ", List<dynamic> dataQueries)")
                .Replace(", List<SubQueryData> subQueries)", ", List<dynamic> subQueries)"));
            sb.Append("\n\t{\n");
            sb.Append("\t\t" + content + "\n");
            sb.Append("\t}\n");
            sb.Append("}\n");

            return CreateFile(sb.ToString(), name);
        }

        public string CreateTriggerFile(string header, string content,
            Guid queryId)
        {
            // Also keyed only by queryId, with the "trigger_" prefix.
            string fileName = "trigger_" + queryId.ToString();

            var sb = new StringBuilder();

            sb.AppendLine("using System;");
            sb.AppendLine("using System.Text;");
            sb.AppendLine("using System.Linq;");
            sb.AppendLine("using System.Threading;");
            sb.AppendLine("using System.Threading.Tasks;");
            sb.AppendLine("using MongoDB.Bson;");
            sb.AppendLine("using MongoDB.Driver;");
            sb.AppendLine("using System.Collections.Generic;");
            sb.AppendLine("using System.Collections.ObjectModel;");
            sb.AppendLine("using Newtonsoft.Json;");
            sb.AppendLine("using System.Xml;");
            sb.AppendLine("using System.Dynamic;");
            sb.AppendLine("using System.Drawing;\n");

            // Declares three small classes the trigger body can build and return. Each serializes
            // itself to JSON in ToString. ResumeQuery and RunQuery default SleepTime to 3000,
            // RunQuery also carries a QueryName, and ChangeQuery has neither field.
            sb.Append("public class ResumeQuery\n{\n");
            sb.Append("\tpublic string CustomQuery = null;\n");
            sb.Append("\tpublic string CustomBody = null;\n");
            sb.Append("\tpublic string ApiUrl = null;\n");
            sb.Append("\tpublic string File = null;\n");
            sb.Append("\tpublic int SleepTime = 3000;\n");
            sb.Append("\tpublic override string ToString() { return JsonConvert.SerializeObject(this); }\n");
            sb.Append("}\n\n");
            sb.Append("public class RunQuery\n{\n");
            sb.Append("\tpublic string QueryName = null;\n");
            sb.Append("\tpublic string CustomQuery = null;\n");
            sb.Append("\tpublic string CustomBody = null;\n");
            sb.Append("\tpublic string ApiUrl = null;\n");
            sb.Append("\tpublic string File = null;\n");
            sb.Append("\tpublic int SleepTime = 3000;\n");
            sb.Append("\tpublic override string ToString() { return JsonConvert.SerializeObject(this); }\n");
            sb.Append("}\n\n");
            sb.Append("public class ChangeQuery\n{\n");
            sb.Append("\tpublic string CustomQuery = null;\n");
            sb.Append("\tpublic string CustomBody = null;\n");
            sb.Append("\tpublic string ApiUrl = null;\n");
            sb.Append("\tpublic string File = null;\n");
            sb.Append("\tpublic override string ToString() { return JsonConvert.SerializeObject(this); }\n");
            sb.Append("}\n\n");

            sb.AppendLine("public class ExecuteTrigger");
            sb.AppendLine("{");
            sb.Append("\t");
            // Unlike the converter and checker files, the header is inserted here without any type
            // rewriting.
            sb.Append(header);
            sb.Append("\n\t{\n");
            sb.Append("\t\t" + content + "\n");
            sb.Append("\t}\n");
            sb.Append("}\n");

            return CreateFile(sb.ToString(), fileName);
        }

        public string CreateFormatFile(string header, string content,
            Guid queryId)
        {
            // The formatter file adds the RegularExpressions namespace but declares no Mongo or
            // connection fields.
            string name = "format_" + queryId.ToString();

            var sb = new StringBuilder();

            sb.AppendLine("using System;");
            sb.AppendLine("using System.Text;");
            sb.AppendLine("using System.Linq;");
            sb.AppendLine("using System.Threading;");
            sb.AppendLine("using System.Threading.Tasks;");
            sb.AppendLine("using MongoDB.Bson;");
            sb.AppendLine("using MongoDB.Driver;");
            sb.AppendLine("using System.Collections.Generic;");
            sb.AppendLine("using System.Collections.ObjectModel;");
            sb.AppendLine("using Newtonsoft.Json;");
            sb.AppendLine("using System.Xml;");
            sb.AppendLine("using System.Dynamic;");
            sb.AppendLine("using System.Text.RegularExpressions;");
            sb.AppendLine("using System.Drawing;\n");

            sb.AppendLine("public class Formatter");
            sb.AppendLine("{");
            sb.Append("\t");
            sb.Append(header);
            sb.Append("\n\t{\n");
            sb.Append("\t\t" + content + "\n");
            sb.Append("\t}\n");
            sb.Append("}\n");

            return CreateFile(sb.ToString(), name);
        }

        /// <summary>
        /// fileName is opened directly as a path, so it should be a full path such as the one
        /// CreateFile returns. If key does not occur in the file, the method returns null.
        /// </summary>
        public string GetFileContent(string fileName, string key)
        {
            using (FileStream fileStream = new FileStream(
                        fileName, FileMode.Open, FileAccess.Read, FileShare.Read))
            using (StreamReader reader = new StreamReader(fileStream))
            {
                string content = reader.ReadToEnd();
                int index = content.IndexOf(key);
                if (index == -1) return null;
                bool checkStart = false;
                string text = "";
                // Starts at 1 so that it stands for the opening brace once that brace is found; it
                // is not incremented for that first brace.
                int count = 1;
                // The scan begins 20 characters after the start of the key and ignores everything
                // up to the first '{'. That brace and its matching '}' are left out of the result,
                // so "{ a { b } }" yields " a { b } ".
                for (int i = index + 20; i < content.Length; i++)
                {
                    if (!checkStart)
                    {
                        if (content[i] == '{')
                            checkStart = true;
                        continue;
                    }
                    if (content[i] == '{')
                    {
                        count++;
                    }
                    else if (content[i] == '}')
                    {
                        count--;
                        // If braces never balance, the loop runs to the end of the file and
                        // returns everything after the opening brace.
                        if (count == 0) break;
                    }
                    text += content[i];
                }

                return text;
            }
        }

        /// <summary>
        /// Creates the instance on the first read and returns that same object on every later read.
        /// </summary>
        public static VSCodeHelper Instance
        {
            get
            {
                if (_instance == null)
                {
                    _instance = new VSCodeHelper();
                }

                return _instance;
            }
        }
    }
}
