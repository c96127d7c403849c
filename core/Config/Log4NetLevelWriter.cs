using System.Text;
using System.Xml;
using System.Xml.Linq;

namespace FenroNor.PlantToolsLogWatcher.Core.Config;

/// <summary>
/// Sets the level of a log4net configuration. Only the text of the level values changes (or one
/// level element is added): the file is edited as text at the places the parser reports, not
/// written out again from the parsed document, so the rest stays byte-for-byte, its encoding
/// and byte order mark included.
/// </summary>
public static class Log4NetLevelWriter
{
    private const string TakesEffect = " Takes effect the next time the module starts.";

    /// <summary>
    /// Sets <paramref name="level"/> on the level elements of &lt;root&gt; and of each
    /// &lt;logger&gt;. A file without any gets one in &lt;root&gt;, unless
    /// <paramref name="requireLevelElement"/> asks to refuse it. The backup, when asked for and
    /// something changes, is the old content at <c>path + ".bak"</c>.
    /// </summary>
    public static LevelWriteResult SetLevel(string path, string level, bool createBackup = false, bool requireLevelElement = false)
    {
        var word = level.ToUpperInvariant();
        if (!Log4NetLevels.IsLevel(word))
        {
            return LevelWriteResult.Failed(path, "\"" + level + "\" is no log4net level.");
        }

        try
        {
            string text;
            Encoding encoding;
            // The reader keeps the encoding its byte order mark names, so the write puts it back.
            using (var reader = new StreamReader(path, new UTF8Encoding(false), detectEncodingFromByteOrderMarks: true))
            {
                text = reader.ReadToEnd();
                encoding = reader.CurrentEncoding;
            }

            var log4Net = Log4NetConfigLocator.FindLog4Net(XDocument.Parse(text, LoadOptions.SetLineInfo));
            if (log4Net is null)
            {
                return LevelWriteResult.Failed(path, "The file is no log4net configuration.");
            }

            var values = Log4NetConfigLocator.LevelValues(log4Net);
            if (values.Count == 0 && requireLevelElement)
            {
                return LevelWriteResult.Failed(path, "The file sets no level to change.");
            }

            var changed = values.Count == 0 ? AddRootLevel(text, log4Net, word) : ReplaceValues(text, values, word);
            if (changed == text)
            {
                return new LevelWriteResult
                {
                    FilePath = path,
                    Success = true,
                    NewLevel = word,
                    Message = "The level is already " + word + "."
                };
            }

            if (createBackup)
            {
                File.Copy(path, path + ".bak", overwrite: true);
            }

            File.WriteAllText(path, changed, encoding);
            return new LevelWriteResult
            {
                FilePath = path,
                Success = true,
                Changed = true,
                NewLevel = word,
                RestartRequired = true,
                Message = "Level set to " + word + "." + TakesEffect
            };
        }
        catch (UnauthorizedAccessException)
        {
            return Refused(path);
        }
        catch (Exception e) when (e is IOException or XmlException)
        {
            return LevelWriteResult.Failed(path, e.Message);
        }
    }

    /// <summary>Copies <c>path + ".bak"</c> back over the file.</summary>
    public static LevelWriteResult RestoreBackup(string path)
    {
        var backup = path + ".bak";
        if (!File.Exists(backup))
        {
            return LevelWriteResult.Failed(path, "There is no backup to restore.");
        }

        try
        {
            File.Copy(backup, path, overwrite: true);
            return new LevelWriteResult
            {
                FilePath = path,
                Success = true,
                Changed = true,
                NewLevel = Log4NetConfigLocator.Read(path)?.EffectiveLevel,
                RestartRequired = true,
                Message = "Backup restored." + TakesEffect
            };
        }
        catch (UnauthorizedAccessException)
        {
            return Refused(path);
        }
        catch (IOException e)
        {
            return LevelWriteResult.Failed(path, e.Message);
        }
    }

    private static LevelWriteResult Refused(string path) => new()
    {
        FilePath = path,
        ElevationRequired = true,
        Message = "Changing this file needs elevated rights."
    };

    /// <summary>Puts the word between the quotes of each value, from the end so offsets hold.</summary>
    private static string ReplaceValues(string text, List<XAttribute> values, string word)
    {
        var builder = new StringBuilder(text);
        foreach (var name in values.Select(value => OffsetOf(text, value)).OrderDescending())
        {
            var open = text.IndexOfAny(['"', '\''], name);
            var close = text.IndexOf(text[open], open + 1);
            builder.Remove(open + 1, close - open - 1).Insert(open + 1, word);
        }

        return builder.ToString();
    }

    /// <summary>A level element as the first child of &lt;root&gt;, which is added when absent.</summary>
    private static string AddRootLevel(string text, XElement log4Net, string word)
    {
        var level = "<level value=\"" + word + "\" />";
        var root = log4Net.Element("root");
        return root is null
            ? InsertFirstChild(text, log4Net, "<root>" + level + "</root>")
            : InsertFirstChild(text, root, level);
    }

    /// <summary>
    /// Inserts right after the element's start tag; an empty element (<c>&lt;root /&gt;</c>) is
    /// opened and closed around the child.
    /// </summary>
    private static string InsertFirstChild(string text, XElement element, string child)
    {
        // The start tag ends at the first '>' outside a quoted attribute value.
        var end = OffsetOf(text, element);
        char? quote = null;
        for (; text[end] != '>' || quote is not null; end++)
        {
            if (text[end] == quote)
            {
                quote = null;
            }
            else if (quote is null && text[end] is '"' or '\'')
            {
                quote = text[end];
            }
        }

        return text[end - 1] == '/'
            ? text[..(end - 1)] + ">" + child + "</" + element.Name.LocalName + ">" + text[(end + 1)..]
            : text.Insert(end + 1, child);
    }

    /// <summary>
    /// The text offset of the line and position the parser reports (the start of the name), with
    /// lines ending as the parser counts them: "\r\n", "\r" or "\n".
    /// </summary>
    private static int OffsetOf(string text, IXmlLineInfo position)
    {
        var offset = 0;
        for (var line = 1; line < position.LineNumber; line++)
        {
            offset = text.IndexOfAny(['\r', '\n'], offset) + 1;
            if (text[offset - 1] == '\r' && offset < text.Length && text[offset] == '\n')
            {
                offset++;
            }
        }

        return offset + position.LinePosition - 1;
    }
}
