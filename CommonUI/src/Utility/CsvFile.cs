/*
 * Writes comma-separated text files with every cell quoted, and exports a virtual-mode
 * AfDataListView through them. FactoryWrite opens the file; WriteCell buffers escaped cells for
 * the current row, and NewLine, WriteLine or Close join the buffer with commas and write it. Close
 * writes any pending row and releases the file.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace CommonUI.Utility
{
	using Alvavan.Shared.Utility;
	using BrightIdeasSoftware;
	using CommonUI.Components;
	using Krypton.Toolkit;
	using System.IO;
	using System.Windows.Forms;

	public class CsvFile
	{
		private const string QUOTE = "\"";
		private const string ESCAPED_QUOTE = "\"\"";
		private const string NEWLINE = "\n";
		private const string ESCAPED_NEWLINE = ";";
		private static char[] CHARACTERS_THAT_MUST_BE_QUOTED = { ',', '"', '\n' };

		private StreamWriter sw;
		private List<string> currentLine;

		private CsvFile(string path)
		{
			sw = new StreamWriter(path);
		}

		public void WriteLine(params string[] values)
		{
			foreach (string s in values)
				WriteCell(s);

			WriteCurrentLine();
		}

		public void WriteCell(string value)
		{
			if (currentLine == null)
				currentLine = new List<string>();

			// The value must not be null. Carriage returns are removed and quotes doubled, so a"b
			// becomes "a""b"; line feeds stay inside the quotes.
			value = value.Replace("\r", "");
			value = value.Replace(QUOTE, ESCAPED_QUOTE);
			value = QUOTE + value + QUOTE;
			currentLine.Add(value);
		}

		public void NewLine()
		{
			WriteCurrentLine();
		}

		public void Close()
		{
			WriteCurrentLine();
			sw.Close();
			sw.Dispose();
		}

		private void WriteCurrentLine()
		{
			// A row with no cells since the last write writes nothing, so repeated NewLine calls
			// add no blank lines.
			if (currentLine == null)
				return;

			string line = string.Join(",", currentLine);
			sw.WriteLine(line);
			currentLine = null;
		}

		public static CsvFile FactoryWrite(string path, ref string err)
		{
			try
			{
				// Only an IOException is turned into err and null; other exceptions reach the
				// caller.
				return new CsvFile(path);
			}
			catch (IOException ex)
			{
				err = ex.Message;
				return null;
			}
		}

		/// <summary>
		/// Exports a virtual-mode list view to a CSV file
		/// and opens the file with the shell.
		/// </summary>
		public static bool ExportToCsv(AfDataListView grid, string path, ref string err)
		{
			if (!grid.VirtualMode)
			{
				err = "ListView must be in virtual mode.";
				return false;
			}

			CsvFile csvFile = FactoryWrite(path, ref err);
			if (csvFile == null)
				return false;

			try
			{
				// Header row
				foreach (ColumnHeader col in grid.Columns)
					csvFile.WriteCell(col.Text);

				csvFile.NewLine();

				// Data rows
				for (int i = 0; i < grid.VirtualListSize; i++)
				{
					ListViewItem item = grid.GetVirtualItem(i);
					// A null virtual item is skipped, writing no row.
					if (item == null) continue;

					foreach (ColumnHeader col in grid.Columns)
					{
						// Columns past the item's sub-items become empty cells, so each row has
						// one cell per column.
						string text = col.Index < item.SubItems.Count ? item.SubItems[col.Index].Text : string.Empty;
						csvFile.WriteCell(text);
					}
					csvFile.NewLine();
				}

				csvFile.Close();
				ProcessUtil.StartUsingShell(path);
				return true;
			}
			catch (Exception ex)
			{
				err = ex.Message;
				return false;
			}
		}
	}
}
