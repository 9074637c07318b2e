using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace RhinoLaminateDesigner.UI;

/// <summary>
/// Sizes a grid's rows and columns to their content: rows share one height
/// derived from the font, columns fit their header and cells, and headers can
/// optionally be stacked onto up to three lines.
/// </summary>
internal static class GridContentSizing
{
	/// <summary>
	/// Sizes the grid's columns to their content and keeps them that way —
	/// recomputed when the grid gains a handle, appears, or its font changes.
	/// Call after the columns are bound.
	///
	/// With <paramref name="threeLineHeaders"/> each header is stacked onto up
	/// to three lines, each column gets its preferred width, and the sizing is
	/// queued again whenever a cell value changes or rows are added or removed.
	/// </summary>
	public static Action Configure(DataGridView grid, bool sizeColumns = true, bool threeLineHeaders = false, Func<DataGridViewColumn, string> headerText = null)
	{
		// Header texts are captured once, flattened, before FixRows runs. Each sizing pass stacks
		// from these originals, not from the text a previous pass already stacked; a column bound
		// later stacks from its own header, which FixRows has just flattened.
		var headers = grid.Columns.Cast<DataGridViewColumn>().ToDictionary(column => column, column => column.HeaderText.Replace("\n", " "));
		var queued = false;

		FixRows(grid);

		void Size()
		{
			// Nothing to size once the grid or any of its parents is going away.
			for (Control c = grid; c != null; c = c.Parent)
			{
				if (c.IsDisposed || c.Disposing) return;
			}

			// FixRows turns header wrapping off and flattens every header, so the three-line
			// branch below must turn wrapping back on and restack after it.
			FixRows(grid);

			if (!sizeColumns)
			{
				return;
			}

			if (threeLineHeaders)
			{
				grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.None;
				grid.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing;
				// Room for three header lines plus a margin. For example, a 15 px font gives 15 *
				// 3 + 8 = 53 px.
				grid.ColumnHeadersHeight = (grid.ColumnHeadersDefaultCellStyle.Font?.Height ?? grid.Font.Height) * 3 + 8;
				grid.ColumnHeadersDefaultCellStyle.WrapMode = DataGridViewTriState.True;

				foreach (DataGridViewColumn column in grid.Columns)
				{
					var font = column.HeaderCell.InheritedStyle.Font;
					column.HeaderText = StackHeader(headerText?.Invoke(column) ?? (headers.TryGetValue(column, out var original) ? original : column.HeaderText), font);
					column.HeaderCell.Style.WrapMode = DataGridViewTriState.True;
					column.Width = PreferredWidth(column);
				}

				return;
			}

			// Every column sized to its header and all of its cells.
			grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.AllCells;
			grid.AutoResizeColumns(DataGridViewAutoSizeColumnsMode.AllCells);
		}

		grid.HandleCreated += (_, _) => Size();
		grid.VisibleChanged += (_, _) => { if (grid.Visible) Size(); };
		grid.FontChanged += (_, _) => Size();

		if (threeLineHeaders)
		{
			// A row index of -1 is the header row, so header edits don't trigger a resize.
			grid.CellValueChanged += (_, args) => { if (args.RowIndex >= 0) Queue(); };
			grid.RowsAdded += (_, _) => Queue();
			grid.RowsRemoved += (_, _) => Queue();
		}

		void Queue()
		{
			// BeginInvoke needs a created handle. Changes before that are covered by the
			// HandleCreated sizing.
			if (queued || !grid.IsHandleCreated || grid.IsDisposed) return;
			queued = true;
			// The flag gathers a burst of edits or row changes into one queued pass. It is cleared
			// before sizing runs, so a change made during that pass can queue another.
			grid.BeginInvoke(() => { queued = false; Size(); });
		}

		Size();
		// Returned so callers can run the same sizing again, for example after rebinding columns.
		return Size;
	}

	/// <summary>
	/// Gives every row one fixed height derived from the grid's font, turns
	/// wrapping off for cells and headers, and flattens header text onto a
	/// single line.
	/// </summary>
	public static void FixRows(DataGridView grid)
	{
		grid.DefaultCellStyle.WrapMode = DataGridViewTriState.False;
		grid.ColumnHeadersDefaultCellStyle.WrapMode = DataGridViewTriState.False;
		grid.AutoSizeRowsMode = DataGridViewAutoSizeRowsMode.None;
		grid.AllowUserToResizeRows = false;
		// A fixed height of at least 28 px. A 15 px font gives max(28, 25) = 28, and a 20 px font
		// gives 30.
		grid.RowTemplate.Height = Math.Max(28, grid.Font.Height + 10);

		foreach (DataGridViewColumn column in grid.Columns)
		{
			column.DefaultCellStyle.WrapMode = DataGridViewTriState.False;
			column.HeaderText = column.HeaderText.Replace("\r", "").Replace("\n", " ");
		}

		foreach (DataGridViewRow row in grid.Rows)
		{
			// Existing rows don't follow later template changes, so each one is set explicitly.
			row.Height = grid.RowTemplate.Height;
		}

		grid.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.AutoSize;
	}

	/// <summary>
	/// What a column needs to show its header plus the widest of its cells,
	/// never less than its MinimumWidth.
	/// </summary>
	public static int PreferredWidth(DataGridViewColumn column)
	{
		// Sortable columns also need room for the sort glyph.
		var header = column.HeaderCell;
		var needed =
			Measure(column.HeaderText, header.InheritedStyle.Font) + 8 + header.InheritedStyle.Padding.Horizontal +
			(column.SortMode == DataGridViewColumnSortMode.NotSortable ? 0 : 18);

		// Every row, not only the rows on show.
		foreach (DataGridViewRow row in column.DataGridView!.Rows)
		{
			var cell = row.Cells[column.Index];
			var width = cell switch
			{
				// A check box cell draws a box, not its formatted "True"/"False".
				DataGridViewCheckBoxCell => 20,
				// Room for the drop-down button.
				DataGridViewComboBoxCell => Measure(Convert.ToString(cell.FormattedValue) ?? "", cell.InheritedStyle.Font) + 8 + SystemInformation.VerticalScrollBarWidth,
				_ => Measure(Convert.ToString(cell.FormattedValue) ?? "", cell.InheritedStyle.Font) + 8,
			};
			// Cell padding is added on top of the content width for each cell.
			needed = Math.Max(needed, width + cell.InheritedStyle.Padding.Horizontal);
		}

		return Math.Max(column.MinimumWidth, needed);
	}

	/// <summary>The widest line of a text, measured by TextRenderer so the
	/// width assigned is the one the cell renders at.</summary>
	private static int Measure(string text, Font font) =>
		text.Split('\n').Select(line => TextRenderer.MeasureText(line, font).Width).DefaultIfEmpty().Max();

	/// <summary>
	/// Splits a header's words over up to three lines, choosing the split
	/// whose widest line is the narrowest.
	/// </summary>
	private static string StackHeader(string text, Font font)
	{
		var words = text.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);

		// A single word can't be split, so it is returned as is.
		if (words.Length <= 1)
		{
			return text;
		}

		var stacked = text;
		// The unsplit text is the baseline. A stack replaces it only if its widest line is
		// narrower.
		var needed = Measure(text, font);

		// Every split of the words across three lines, taking the stack whose
		// widest line is the least.
		for (var first = 1; first < words.Length; first++)
		{
			// Starting at first allows an empty middle line. Empty lines are dropped, so two-line
			// stacks are tried too.
			for (var second = first; second < words.Length; second++)
			{
				var lines = new[]
				{
					string.Join(" ", words.Take(first)),
					string.Join(" ", words.Skip(first).Take(second - first)),
					string.Join(" ", words.Skip(second)),
				}.Where(line => line.Length > 0);

				var candidate = string.Join("\n", lines);
				var width = Measure(candidate, font);

				// A strict improvement only, so the earlier split wins a tie.
				if (width < needed)
				{
					stacked = candidate;
					needed = width;
				}
			}
		}

		return stacked;
	}

	/// <summary>
	/// Widens a combo editing control's drop-down to its longest item when it
	/// appears, never narrower than the control itself.
	/// </summary>
	public static void SizeDropDowns(DataGridView grid) =>
		grid.EditingControlShowing += (_, args) =>
		{
			if (args.Control is not ComboBox combo)
			{
				return;
			}

			var width = combo.Width;
			foreach (var item in combo.Items)
			{
				// The extra space covers the drop-down's scroll bar plus a small margin.
				width = Math.Max(width, TextRenderer.MeasureText(combo.GetItemText(item), combo.Font).Width + SystemInformation.VerticalScrollBarWidth + 12);
			}

			combo.DropDownWidth = width;
		};
}
