using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace JALROZO.K1TCP
{
    /// <summary>
    /// INI配置文件操作类.
    /// </summary>
    public class K1IniHelper
    {
        private static string ignoreString = "#";
        private static string endString = "[";
        private static string matchString = "=";
        /// <summary>
        /// Files are cached on first read and never reloaded, so edits made outside this class are
        /// not seen afterwards.
        /// </summary>
        private static Dictionary<string, INIFileInfo> fileDict = new Dictionary<string, INIFileInfo>();
        /// <summary>
        /// One lock guards the cache and every file write.
        /// </summary>
        private static object _lock = new object();

        internal class INIFileInfo
        {//文件对应的一些信息
            internal List<string> Content;
            internal Encoding EncodingInfo;
            internal string NewLine = Environment.NewLine;
        }

        #region 改、删

        /// <summary> 
        /// 删除一个节点
        /// </summary> 
        /// <param name="section">节点名称[如[TypeName]]，不包括[]</param> 
        /// <param name="filePath">Ini文件</param> 
        /// <returns></returns> 
        public static int DeleteSection(string section, string filePath)
        {
            // A null key removes the [section] line together with its body.
            return Write(section, null, null, filePath);
        }

        /// <summary> 
        /// 删除一个匹配项
        /// </summary> 
        /// <param name="section">节点名称[如[TypeName]]，不包括[]</param> 
        /// <param name="key">匹配项</param> 
        /// <param name="filePath">Ini文件全路径</param> 
        /// <returns></returns> 
        public static int DeleteKey(string section, string key, string filePath)
        {
            return Write(section, key, null, filePath);
        }
        #endregion

        #region 写
        /// <summary> 
        /// 写入INI文件 
        /// </summary> 
        /// <param name="section">节点名称</param> 
        /// <param name="key">匹配项</param> 
        /// <param name="value">值</param> 
        /// <param name="filePath">路径</param> 
        /// <returns>返回值：0：成功；1：未写入；</returns> 
        public static int Write(string section, string key, string value, string filePath)
        {
            // The file must already exist; Write never creates it.
            if (!File.Exists(filePath))
            {
                throw new FileNotFoundException($"{filePath} 文件未找到");
            }

            if (string.IsNullOrWhiteSpace(section))
            {
                throw new InvalidDataException($"{section}文件节点必须是有效值");
            }

            lock (_lock)
            {
                ReadFile(filePath);

                if (TryAddOrUpdateValue(section, key, value, filePath))
                {
                    return 0;
                }
                else
                {
                    return 1;
                }

            }
        }
        #endregion

        #region 读
        /// <summary> 
        /// 读取INI文件指定 
        /// </summary> 
        /// <param name="section">项目名称[如[TypeName]]，不包括[]</param> 
        /// <param name="key">匹配项</param> 
        /// <param name="def">读不到返回的默认值</param> 
        /// <param name="filePath">Ini文件路径</param> 
        /// <returns>返回值:读取的匹配项字符</returns> 
        public static string Read(string section, string key, string def, string filePath)
        {
            if (!File.Exists(filePath))
            {
                throw new FileNotFoundException($"{filePath} 文件未找到");
            }
            if (string.IsNullOrWhiteSpace(section))
            {
                throw new InvalidDataException($"{section}文件节点必须是有效值");
            }
            lock (_lock)
            {
                ReadFile(filePath);
                string val;
                if (TryGetValue(section, key, filePath, out val))
                {
                    return val;
                }

                return def;
            }
        }

        /// <summary>
        /// Matching is by prefix, so key "Port" also matches a line "Port1=..." if it comes first
        /// in the section.
        /// </summary>
        private static bool TryGetValue(string section, string key, string filePath, out string value)
        {
            bool ret = false;
            value = string.Empty;

            if (fileDict.ContainsKey(filePath))
            {
                string titleWord = "[" + section + "]";
                bool IsSection = false;
                string line = string.Empty;

                var list = fileDict[filePath].Content;

                // Lines starting with # and blank lines are skipped before the section header or
                // key are tested.
                for (int i = 0; i < list.Count; i++)
                {
                    if (string.IsNullOrWhiteSpace(list[i]) || list[i].StartsWith(ignoreString))
                    {
                        continue;
                    }

                    if (!IsSection)
                    {
                        if (list[i].StartsWith(titleWord))
                        {
                            IsSection = true;
                            line = key + matchString;
                        }
                    }
                    else
                    {

                        if (list[i].StartsWith(endString))
                        {
                            ret = false;
                            break;
                        }

                        if (list[i].StartsWith(line))
                        {
                            // Only the leading "key=" is cut off; the rest of the line is the value.
                            value = list[i].Substring(line.Length);
                            ret = true;
                            break;
                        }
                    }

                }
            }
            return ret;
        }

        private static bool TryAddOrUpdateValue(string section, string key, string value, string filePath)
        {
            bool ret = false;
            string titleWord = "[" + section + "]";
            bool IsSection = false;
            string line = string.Empty;


            var list = fileDict[filePath].Content;

            int startIndex = -1;

            // i runs one past the last line: the end of the file closes the section just as the
            // next header does.
            for (int i = 0; i <= list.Count; i++)
            {
                bool isEnd = i == list.Count;
                if (!isEnd && (string.IsNullOrWhiteSpace(list[i]) || list[i].StartsWith(ignoreString)))
                {
                    continue;
                }

                //section 还没找到
                if (!IsSection)
                {
                    if (!isEnd && list[i].StartsWith(titleWord))
                    {
                        IsSection = true;

                        line = key + matchString;

                        startIndex = i;
                    }
                    else if (isEnd && !string.IsNullOrWhiteSpace(key) && !string.IsNullOrWhiteSpace(value))
                    {
                        // A section that is not in the file yet is added at its end, with the key.
                        list.Add(titleWord);
                        list.Add(key + matchString + value);
                        ret = true;
                        break;
                    }
                }
                else
                {
                    //section 已经找到
                    if (isEnd || list[i].StartsWith(endString))
                    {
                        if (string.IsNullOrWhiteSpace(key))//清空section
                        {
                            // E.g. header at 3 and next section at 7 removes lines 3–6, the header
                            // with comments and blanks; in the last section every line to the end goes.
                            list.RemoveRange(startIndex, i - startIndex);
                        }
                        else if (!string.IsNullOrWhiteSpace(value))//添加section下面对应的行
                        {
                            // A new key is inserted just before the next section header, after any
                            // blank lines, or at the end of the file. An empty value (a delete) of a
                            // key that is not there adds nothing.
                            list.Insert(i, line + value);
                        }
                        ret = true;
                        break;
                    }

                    //section未结束
                    if (list[i].StartsWith(line) && !string.IsNullOrWhiteSpace(key))
                    {
                        // An empty or whitespace value deletes the line rather than storing an
                        // empty value.
                        if (string.IsNullOrWhiteSpace(value))//删除这行
                        {
                            list.RemoveAt(i);
                            ret = true;
                        }
                        else//修改这行
                        {
                            list[i] = line + value;
                            ret = true;
                        }
                        break;//这个位置很关键，确保如果删除或添加操作后直接跳出循环
                    }

                }

            }
            if (ret && fileDict.TryGetValue(filePath, out var fileInfo))
            {
                // FileMode.Create truncates and rewrites the whole file from the cached lines with
                // the detected encoding.
                using (var fs = new FileStream(filePath, FileMode.Create, FileAccess.Write, FileShare.ReadWrite))
                {
                    var content = string.Join(fileInfo.NewLine, fileInfo.Content.ToArray());
                    var bytes = fileInfo.EncodingInfo.GetBytes(content);
                    fs.Write(bytes, 0, bytes.Length);
                }
            }
            return ret;
        }

        private static void ReadFile(string filePath)
        {
            if (fileDict.ContainsKey(filePath))
            {
                return;
            }
            //读取成功的话，证明是可以使用的
            string fileContent;
            var encoding = GetTextFileEncodingType(filePath, out fileContent);
            // An empty file is cached too, as one blank line, so that Write can add to it.
            INIFileInfo fileInfo = new INIFileInfo();

            // Tries the platform newline first, then "\n"; the separator found is reused when
            // writing back. A file of a single line keeps that one line.
            var splitList = fileContent.Split(new string[] { Environment.NewLine }, StringSplitOptions.None).ToList();
            if (splitList.Count == 1)
            {
                //换个换行符试试
                splitList = fileContent.Split(new string[] { "\n" }, StringSplitOptions.None).ToList();
                fileInfo.NewLine = "\n";
            }

            for (int i = 0; i < splitList.Count; i++)
            {
                //去除行首尾和等号两侧的空格，值和节点名称中的空格保留
                int eq = splitList[i].IndexOf(matchString);
                splitList[i] = eq < 0 ? splitList[i].Trim(' ') : splitList[i].Substring(0, eq).Trim(' ') + matchString + splitList[i].Substring(eq + 1).Trim(' ');
            }
            if (splitList.Any())
            {
                fileInfo.Content = splitList;
                fileInfo.EncodingInfo = encoding;
                fileDict.Add(filePath, fileInfo);
            }
        }

        /// <summary>
        /// 获取文件编码类型
        /// </summary>
        /// <param name="fileName">文件路径</param>
        /// <returns></returns>
        private static Encoding GetTextFileEncodingType(string fileName, out string content)
        {
            content = string.Empty;
            // Encoding.Default is the system ANSI code page; it is used when no BOM is found and
            // the bytes are not valid UTF-8.
            Encoding encoding = Encoding.Default;
            using (FileStream fs = new FileStream(fileName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {

                using (BinaryReader br = new BinaryReader(fs, encoding))
                {
                    byte[] buffer = br.ReadBytes((int)fs.Length);

                    //通过判断BOM确定UTF8
                    if (buffer.Length >= 3 && buffer[0] == 0xef && buffer[1] == 0xbb && buffer[2] == 0xbf)
                    {
                        encoding = new UTF8Encoding(true);
                        // The UTF-8 BOM is stripped before decoding; the UTF-16 branches keep
                        // their BOM bytes in the decoded text.
                        buffer = buffer.Skip(3).ToArray();
                    }

                    //通过判断字节序确定BigEndianUnicode
                    //UTF-16BE(FE FF)
                    else if (buffer.Length >= 2 && buffer[0] == 0xfe && buffer[1] == 0xff)
                    {
                        encoding = Encoding.BigEndianUnicode;
                    }

                    //通过判断BOM或字节序确定Unicode
                    //UTF-16LE(FF FE)
                    else if (buffer.Length >= 2 && buffer[0] == 0xff && buffer[1] == 0xfe)
                    {
                        encoding = Encoding.Unicode;
                    }
                    else if (IsUTF8Bytes(buffer))
                    {
                        encoding = new UTF8Encoding(false);
                    }

                    content = encoding.GetString(buffer);
                }

            }
            return encoding;
        }

        private static bool IsUTF8Bytes(byte[] data)
        {
            int charByteCounter = 1;
            byte curByte;
            for (var i = 0; i < data.Length; i++)
            {
                curByte = data[i];
                if (charByteCounter == 1)
                {
                    if (curByte >= 0x80)
                    {
                        // Counts leading 1 bits of the lead byte to get the sequence length, e.g.
                        // 0xE4 (1110xxxx) gives 3.
                        while (((curByte <<= 1) & 0x80) != 0)
                        {
                            charByteCounter++;
                        }
                        if (charByteCounter == 1 || charByteCounter > 6)
                        {
                            return false;
                        }
                    }
                }
                else
                {
                    if ((curByte & 0xC0) != 0x80)
                    {
                        return false;
                    }
                    charByteCounter--;
                }
            }

            // A file ending mid-sequence is not UTF-8, so the default encoding is used for it.
            if (charByteCounter > 1)
            {
                return false;
            }
            return true;
        }


        #endregion

    }
}
