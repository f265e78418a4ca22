/*
 * Merges translated script text back into dumped script files and rewraps it to a width limit.
 * Main reads a per-letter width table from an assembly file and parses the original and translated
 * scripts into entries with GetEntries. It checks that both scripts have the same entry counts,
 * then passes each translated entry's text through Format, which measures rows with GetWidth. It
 * then rewrites every .txt file under the dump folder, replacing each text block that matches an
 * original entry with the translated entry at the same list index. Unmatched blocks and
 * untranslated non-ASCII entries are reported in error_merge.txt.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace planet_laika_text_merge
{
    class Program
    {
        /// <summary>
        /// Rows of text per window: in Format, the row that brings the count to this value is
        /// followed by a &lt;$0C&gt; line instead of its break escape.
        /// </summary>
        static int maxLineCnt = 3;
        /// <summary>
        /// One script record: file and offset are its first two lines, and line holds its text
        /// lines joined with newline characters.
        /// </summary>
        class ScriptEntry
        {
            public string file;
            public string offset;
            public string line;
            public bool verified;
        }

        /// <summary>
        /// Any non-empty line at the top level starts a record: it is the file, the next line is
        /// the offset, and every following line up to one starting with "//F" is text. Blank lines
        /// between records are skipped.
        /// </summary>
        static List<ScriptEntry> GetEntries(string[] lines)
        {
            var entries = new List<ScriptEntry>();
            for (int i = 0; i < lines.Length; i++)
            {
                if (!string.IsNullOrEmpty(lines[i]))
                {
                    var file = lines[i];
                    // Each record needs an offset line after its file line, or this index is out
                    // of range.
                    var off = lines[i + 1];
                    var line = "";
                    i += 2;

                    for (; i < lines.Length; i++)
                    {
                        if (lines[i].IndexOf("//F") == 0)
                        {
                            // Text ended by a following record gets an extra trailing newline,
                            // while text running to the end of input does not, so Main strips
                            // newlines before comparing.
                            line += "\n";
                            // Step back so the outer loop's i++ lands on the "//F" line, which
                            // then becomes the next record's file line.
                            i--;
                            break;
                        }

                        line += lines[i] + "\n";
                    }

                    entries.Add(new ScriptEntry()
                    {
                        file = file,
                        offset = off,
                        line = line
                    });
                }
            }

            return entries;
        }

        /// <summary>
        /// Sums table widths per character, using 16 for letters missing from the table; for
        /// example "A&lt;$0C&gt;B" with A and B at 8 measures 16.
        /// </summary>
        static int GetWidth(string line, Dictionary<string, int> widths)
        {
            int w = 0;
            for (int i = 0; i < line.Length; i++)
            {
                var c = line[i];

                if (c == '\n')
                    continue;

                else if (c == '<')
                {
                    // A tag from '<' through the next '>' adds no width; with no closing '>', only
                    // the '<' itself is skipped.
                    for (int j = i; j < line.Length; j++)
                    {
                        if (line[j] == '>')
                        {
                            i = j;
                            break;
                        }
                    }
                }
                else if (widths.ContainsKey(c.ToString()))
                    w += widths[c.ToString()];
                else
                    w += 16;
            }

            return w;
        }

        //Formats a block of lines.
        static string Format(string block, int max_len, Dictionary<string, int> widths)
        {
            // Works in two passes: the first wraps text into rows that each end in a literal \n
            // escape, and the second turns every maxLineCnt-th row break into a <$0C> window
            // break. Lines starting with "//" pass through both passes unchanged.
            var lines = block.Split('\n');
            var new_block = "";

            var part = "";
            // Width already used on the current row by earlier text; it carries across source
            // lines that have no explicit break, so a new source line continues the same row.
            int part_width = 0;

            //First, process <$xx> tags.
            for (int i = 0; i < lines.Length; i++)
            {
                string new_line = lines[i];

                if (new_line.IndexOf("//") == 0)
                {
                    new_block += new_line + "\n";
                    continue;
                }

                int l = 0;
                // A typed \n escape marks an explicit break; swapping it for '\r' lets the scan
                // treat it as one character.
                new_line = new_line.Replace("\\n", "\r");
                while (true)
                {
                    if (l == new_line.Length)
                        break;

                    // Tags such as <$0C> are copied whole so a wrap never splits them; this loop
                    // needs a closing '>' to stop.
                    if (new_line[l] == '<' && l + 1 < new_line.Length && new_line[l + 1] == '$')
                    {
                        while (true)
                        {
                            part += new_line[l++];

                            if (new_line[l - 1] == '>')
                                break;
                        }
                    }
                    else if (new_line[l] == '\r')
                    {
                        // Explicit break: the row is emitted with the \n escape kept as text, and
                        // a new row starts at zero width.
                        new_block += part + "\\n\n";
                        part = "";
                        part_width = 0;
                        l++;
                    }
                    else
                        part += new_line[l++];

                    // Width is remeasured after every character. Example: max_len 40, every
                    // character 8 wide, part "AB CDE" reaches 48; k scans from 4, finds the space
                    // at 2 where "AB" measures 16, emits "AB\n" and keeps "CDE".
                    var cur_w = GetWidth(part, widths);
                    if (part_width + cur_w > max_len)
                    {
                        // Scans backward from the second-to-last char for a space where the prefix
                        // still fits. If none is found before index 0, the row breaks before the
                        // part when an earlier line carried width into it; else the whole
                        // overflowing part is emitted as one line unbroken.
                        for (int k = part.Length - 2; ; k--)
                        {
                            if (k <= 0)
                            {
                                if (part_width > 0)
                                    new_block += "\\n\n";
                                else
                                {
                                    new_block += part + "\\n\n";
                                    part = "";
                                }
                                part_width = 0;
                                break;
                            }

                            if (part_width + GetWidth(part.Substring(0, k), widths) < max_len && part[k] == ' ')
                            {
                                new_block += part.Substring(0, k) + "\\n\n";
                                part = part.Substring(k + 1);
                                part_width = 0;
                                break;
                            }
                        }
                    }
                }

                // A row with no explicit break is written without the \n escape, and its width is
                // added so the next source line wraps as if on the same row.
                part_width += GetWidth(part, widths);
                new_block += part + "\n";
                part = "";
            }

            //Next, divide lines across blocks.
            var final_block = "";
            // Counts rows ending in the \n escape; a line holding <$0C> without one resets the
            // count.
            int lineCnt = 0;
            var wrapped_lines = new_block.Split('\n');
            foreach (var line in wrapped_lines)
            {
                if (line.IndexOf("//") == 0)
                {
                    final_block += line + "\n";
                    continue;
                }
                else if(line.Contains("\\n"))
                {
                    lineCnt++;
                }
                else if(line.Contains("<$0C>"))
                {
                    lineCnt = 0;
                }
                // When the count reaches maxLineCnt, that row loses its break escape and a <$0C>
                // line follows; for example, rows a\n, b\n, c\n become a\n, b\n, c, <$0C>.
                if (lineCnt == maxLineCnt)
                {
                    var nline = line.Replace("\\n", "");
                    final_block += nline + "\n<$0C>\n";
                    lineCnt = 0;
                }
                else
                    final_block += line + "\n";
            }

            // Trim drops the blank lines at the ends, each break escape gets a space before it,
            // and the block ends with a space.
            return final_block.Trim().Replace("\\n", " \\n") + " ";
        }

        static void Main(string[] args)
        {
            // Registers code-page encodings so "SJIS" (Shift JIS), used for every script read and
            // written here, can be resolved on .NET Core.
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            if (File.Exists("error_merge.txt")) File.Delete("error_merge.txt");
            var ewriter = new System.IO.StreamWriter("error_merge.txt", false, System.Text.Encoding.GetEncoding("SJIS"));

            // Arguments in order: original script, translated script, dump folder, output folder,
            // maximum row width in the units of the width table, assembly file.
            var orig_path = args[0];
            var dump_dir = args[2];
            var new_path = args[1];
            var out_dir = args[3];
            var max_len = int.Parse(args[4]);
            var assembly_path = args[5];

            var widths = new Dictionary<string, int>();
            var asm_lines = File.ReadAllLines(assembly_path);
            for(int i = 0; i < asm_lines.Length; i++)
            {
                // Only the first "letter_widths:" line is used; from there, every later line
                // containing .db is read, taking the second space-separated token as a hex width
                // and the third, minus its first character, as the letter.
                if (asm_lines[i].Contains("letter_widths:"))
                {
                    for(int j = i; j < asm_lines.Length; j++)
                    {
                        if (asm_lines[j].Contains(".db"))
                        {
                            var split = asm_lines[j].Split(' ');
                            var letter_width = int.Parse(split[1].Replace("0x", ""), NumberStyles.HexNumber);
                            var letter = split[2].Substring(1);

                            // An empty letter is taken to be the space character, which splitting
                            // on spaces cannot return.
                            if(letter == "")
                            {
                                letter = " ";
                            }

                            widths[letter] = letter_width;
                        }
                    }

                    break;
                }
            }

            var lines = File.ReadAllLines(orig_path, Encoding.GetEncoding("SJIS"));
            var origEntries = GetEntries(lines);

            var new_lines = File.ReadAllLines(new_path, Encoding.GetEncoding("SJIS"));
            var newEntries = GetEntries(new_lines);

            var files = origEntries.Select(x => x.file).Distinct();
            foreach (var file in files)
            {
                // Every file and offset pair in the original must appear the same number of times
                // in the translation; on the first mismatch the pair is logged and the program
                // exits before writing any output.
                var locs = origEntries.Where(x => x.file == file).Select(x => x.offset).Distinct();
                foreach (var loc in locs)
                {
                    var origEntriesAtLoc = origEntries.Where(x => x.file == file && x.offset == loc).ToList();
                    var newEntriesAtLoc = newEntries.Where(x => x.file == file && x.offset == loc).ToList();

                    if (origEntriesAtLoc.Count != newEntriesAtLoc.Count)
                    {
                        ewriter.WriteLine("Incorrect account between " + file + " - " + loc);
                        ewriter.Close();
                        return;
                    }

                    for (int i = 0; i < origEntriesAtLoc.Count; i++)
                    {
                        origEntriesAtLoc[i].verified = true;
                    }

                    for (int i = 0; i < newEntriesAtLoc.Count; i++)
                    {
                        newEntriesAtLoc[i].verified = true;
                    }
                }
            }

            // Pairs found only in the translation are not seen by the loop above, so total counts
            // are compared too, and a mismatch is logged and thrown.
            if (newEntries.Count != origEntries.Count)
            {
                ewriter.WriteLine("Entry counts don't match!");
                ewriter.Close();
                throw new Exception("Entry counts don't match!");
            }

            // Each translated entry is cut at lines containing <$0C> or <$00>: the text before
            // each such line is wrapped by Format, and the tag line is kept as is. Text after the
            // last such line is not copied into the new entry.
            for(int i=0;i<newEntries.Count;i++)
            {
                var lnStr = new List<string>();
                var nextLn = "";
                var entry_lines = newEntries[i].line.Split('\n');
                foreach (var line in entry_lines)
                {
                    if (line.IndexOf("<$0C>") >= 0 || line.IndexOf("<$00>") >= 0)
                    {
                        nextLn += Format(string.Join("\n", lnStr), max_len, widths) + "\n";
                        lnStr.Clear();
                        nextLn += line + "\n";
                    }
                    else
                    {
                        lnStr.Add(line);
                    }
                }
                newEntries[i].line = nextLn;
            }


            var ignoredLines = new List<string>();

            // Every .txt file under dump_dir is rewritten to the same relative path under out_dir.
            foreach (var file in Directory.GetFiles(dump_dir, "*.txt", SearchOption.AllDirectories))
            {
                var file_lines = File.ReadAllLines(file, System.Text.Encoding.GetEncoding("SJIS"));

                // The output path mirrors the file's path relative to dump_dir under out_dir.
                var out_file = Path.Combine(out_dir, Path.GetRelativePath(dump_dir, file));
                if (File.Exists(out_file)) File.Delete(out_file);
                if (!Directory.Exists(Path.GetDirectoryName(out_file))) Directory.CreateDirectory(Path.GetDirectoryName(out_file));
                var writer = new System.IO.StreamWriter(out_file, false, System.Text.Encoding.GetEncoding("SJIS"));

                for (int i = 0; i < file_lines.Length; i++)
                {
                    // A "// Pos:" line opens a block: it and any "#W" lines right after it are
                    // copied, each followed by a blank line, and then the text up to the next "//
                    // Pos:" line is collected.
                    if (!string.IsNullOrEmpty(file_lines[i]) && file_lines[i].IndexOf("// Pos:") == 0)
                    {
                        writer.WriteLine(file_lines[i++] + "\n");
                        for (; i < file_lines.Length; i++)
                        {
                            if (file_lines[i].IndexOf("#W") != 0)
                                break;

                            writer.WriteLine(file_lines[i] + "\n");
                        }

                        var line = "";
                        for (; i < file_lines.Length; i++)
                        {
                            if (file_lines[i].IndexOf("// Pos:") == 0)
                            {
                                line += "\n";
                                // Step back so the outer loop's i++ lands on the next "// Pos:"
                                // line.
                                i--;
                                break;
                            }

                            line += file_lines[i] + "\n";
                        }

                        bool found = false;
                        for (int j = 0; j < origEntries.Count; j++)
                        {
                            // Blocks match on text with "//" and newlines removed. The translation
                            // used is newEntries[j], so both scripts must list entries in the same
                            // order, and only the first match counts.
                            if (origEntries[j].line.Replace("//", "").Replace("\n", "") == line.Replace("//", "").Replace("\n", ""))
                            {
                                found = true;

                                ScriptEntry tl_line = newEntries[j];

                                bool found_line = false;
                                var newlines = tl_line.line.Split('\n');
                                for(int k=0;k<newlines.Length;k++)
                                {
                                    // A translation counts as present only if at least one line is
                                    // neither blank nor a "//" comment; an entry left entirely
                                    // commented falls back to the original text.
                                    if (newlines[k].IndexOf("//") != 0 && newlines[k].Trim() != "")
                                    {
                                        found_line = true;
                                    }
                                }
                                if (found_line)
                                {
                                    writer.WriteLine(tl_line.line);
                                }
                                else
                                {
                                    // Without a translation, the original is written with "//"
                                    // removed; if it holds any character at or above 0x81, it is
                                    // listed once at the end of error_merge.txt.
                                    writer.WriteLine(origEntries[j].line.Replace("//", ""));

                                    if (!ignoredLines.Any(s => s == origEntries[j].line))
                                    {
                                        bool failure = false;
                                        foreach (var c in origEntries[j].line)
                                        {
                                            if (c >= 0x81)
                                            {
                                                failure = true;
                                                break;
                                            }
                                        }

                                        if (failure) ignoredLines.Add(origEntries[j].line);
                                    }
                                }
                                break;
                            }
                        }

                        if (!found)
                        {
                            // Unmatched blocks are logged with newlines shown as \n escapes,
                            // followed by the source file name, except for three forms that hold
                            // only a <$00> tag; the block is still written with "//" removed.
                            var n_line = line.Replace("//", "").Replace("\n", "\\n");
                            if (n_line != "\\n<$00>\\n\\n" && n_line != " \\n<$00>\\n\\n" && n_line != "<$00>\\n\\n") ewriter.WriteLine(n_line + ";" + file);

                            writer.WriteLine(line.Replace("//", ""));
                        }
                    }

                    else
                    {
                        // Lines outside blocks are copied unchanged.
                        writer.Write(file_lines[i] + "\n");
                    }
                }

                writer.Close();
            }

            // Untranslated non-ASCII entries follow any unmatched-block reports, each followed by
            // a blank line.
            foreach(var m in ignoredLines)
            {
                ewriter.Write(m + "\n\n");
            }

            ewriter.Close();
        }
    }
}
