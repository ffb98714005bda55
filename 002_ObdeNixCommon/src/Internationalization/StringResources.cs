/*
 * Holds one language's UI strings in a static dictionary and looks them up by key. SetLanguage
 * must run first. It loads resources.<code>.txt from a folder under the application base
 * directory, where code is vi, ja or en. Until then, or if the file is missing, Find returns the
 * key itself. The parser reads key=value lines and lets a value continue on following lines. It
 * strips // comments and treats \= and /// as escapes for a literal = and //.
 */
using ObdeNix.Common.Base;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace ObdeNix.Common.Internationalization
{
        public class StringResources
        {
                private static LANGUAGE_ENUM _curLang = LANGUAGE_ENUM.NONE;
                public static LANGUAGE_ENUM CurLang { get { return _curLang; } }

                /// <summary>
                /// Repeating the current language does nothing, even with another dirName, so the
                /// file is not reloaded. _curLang changes before loading. LoadLang throws for a
                /// language with no file code, such as NONE, before clearing the dictionary, so the
                /// previous strings remain.
                /// </summary>
                public static void SetLanguage(LANGUAGE_ENUM lang, string dirName= "Internationalization")
                {
                        if (_curLang == lang)
                        {
                                return;
                        }

                        _curLang = lang;

                        LoadLang(dirName);
                }

                /// <summary>
                /// args fill {0}, {1} and so on through string.Format, and too few args for the
                /// placeholders throws FormatException. With no args the stored text is returned
                /// unformatted, so braces in it need no escaping.
                /// </summary>
                public static string Find(string key, params object[] args)
                {
                        if (_langDataDict.ContainsKey(key))
                        {
                                if (args.Length > 0)
                                {
                                        return string.Format(_langDataDict[key], args.ToArray());
                                }

                                return _langDataDict[key];
                        }

                        return key;
                }

                /// <summary>
                /// Filled by ParseLangData; a later line with the same key overwrites the earlier
                /// value.
                /// </summary>
                private static Dictionary<string, string> _langDataDict = new Dictionary<string, string> { };

                private static void LoadLang(string dirName)
                {
                        string strLang = null;
                        switch (_curLang)
                        {
                                case LANGUAGE_ENUM.VIETNAMESE:
                                        strLang = "vi";
                                        break;
                                case LANGUAGE_ENUM.JAPANESE:
                                        strLang = "ja";
                                        break;
                                case LANGUAGE_ENUM.ENGLISH:
                                        strLang = "en";
                                        break;
                        }

                        if (strLang == null)
                        {
                                throw new Exception("Language " + _curLang.ToString() + " do not support");
                        }

                        // Cleared only once the language code is known, so a missing file leaves
                        // the dictionary empty.
                        _langDataDict.Clear();

                        // With defaults and Vietnamese this is
                        // BaseDirectory\Internationalization\resources.vi.txt.
                        string fileName = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, dirName, "resources." + strLang + ".txt");

                        LoadLangData(fileName);
                }

                private static void LoadLangData(string fileName)
                {
                        if (!File.Exists(fileName))
                        {
                                return;
                        }

                        try
                        {
                                // Read as UTF-8; a read or parse error keeps whatever entries were
                                // added before it.
                                ParseLangData(File.ReadAllLines(fileName, Encoding.UTF8));
                        }
                        catch (Exception)
                        {

                        }
                }

                private static void ParseLangData(string[] lines)
                {
                        // The last key seen; lines without '=' are attached to it.
                        string curKey = string.Empty;

                        foreach (string item in lines)
                        {
                                string tmpLine = item.Trim();

                                if (string.IsNullOrEmpty(tmpLine))
                                {
                                        continue;
                                }
                                

                                #region RefactorString

                                // \= is swapped for a marker so the split at the first '=' below
                                // skips it, and the marker turns back into '=' in the stored
                                // value. "x=1\=2" stores key "x" with value "1=2".
                                tmpLine = tmpLine.Replace("\\=", "~~~123---123~~")
                                        .Replace("\n", "");                                        

                                #region CommentRefactor
                                //Refactor for Comment //
                                tmpLine = tmpLine.Replace("///", "~~~22---22~~");

                                int commentPosition = tmpLine.IndexOf("//");
                                if (commentPosition != -1)
                                {
                                        if (commentPosition == 0)
                                        {
                                                continue;
                                        }
                                        tmpLine = tmpLine.Substring(0, commentPosition);
                                        if (string.IsNullOrWhiteSpace(tmpLine))
                                        {
                                                continue;
                                        }
                                }
                                #endregion
                                #endregion
                                // A line containing '=' starts a new key at the first '='; the
                                // trimmed text before it is the key.
                                int position = tmpLine.IndexOf("=");
                                if (position != -1)
                                {                                        

                                        curKey = tmpLine.Substring(0, position).Trim();
                                        
                                        string val = tmpLine.Substring(position + 1).Trim();
                                        // A key with an empty value is not stored but still
                                        // becomes curKey. "title=" followed by "Hello" stores
                                        // title as "Hello".
                                        if (string.IsNullOrWhiteSpace(val))
                                        {
                                                continue;
                                        }

                                        // A repeated key replaces the earlier value.
                                        if (!_langDataDict.ContainsKey(curKey))
                                        {
                                                _langDataDict.Add(curKey, val
                                                        .Replace("~~~123---123~~", "=")
                                                        .Replace("~~~22---22~~", "//"));
                                        }
                                        else
                                        {
                                                _langDataDict[curKey] = val
                                                        .Replace("~~~123---123~~", "=")
                                                        .Replace("~~~22---22~~", "//"); ;
                                        }

                                        continue;
                                }

                                // A line without '=' before any key is ignored. Otherwise it is
                                // appended to curKey's value after a newline: "msg=Line one" then
                                // "Line two" gives "Line one\nLine two", with each line's
                                // surrounding whitespace trimmed.
                                if (curKey != string.Empty)
                                {
                                        if (!_langDataDict.ContainsKey(curKey))
                                        {
                                                _langDataDict.Add(curKey, tmpLine
                                                        .Replace("~~~123---123~~", "=")
                                                        .Replace("~~~22---22~~", "//"));
                                        }
                                        else
                                        {
                                                _langDataDict[curKey] += "\n" + tmpLine
                                                        .Replace("~~~123---123~~", "=")
                                                        .Replace("~~~22---22~~", "//");
                                        }                                        
                                }
                        }
                }
        }
}
