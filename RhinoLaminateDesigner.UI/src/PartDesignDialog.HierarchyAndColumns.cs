/*
 * Manages the zone hierarchy, custom columns and layer transfer for the part design dialog. The
 * zone grid shows each zone's depth and group status through cell formatting. Reordering rebuilds
 * the zone rows from captured state while `_reorderingZones` is set, so formatting and header
 * refresh skip the half-built grid. A panel above the layer grid paints one band per hierarchy
 * level over the coverage columns. Custom columns are rebuilt by Guid so their cell values survive
 * renames and reordering. Layers can be copied to the clipboard or exported to a file as a
 * serialized bundle.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Rhino.UI;
using RhinoLaminateDesigner.Models;
using RhinoLaminateDesigner.Services;

namespace RhinoLaminateDesigner.UI;

public sealed partial class PartDesignDialog : Form
{
    /// <summary>
    /// A zone counts as covered when its cell's coverage count is above zero. The column Tag
    /// supplies the zone name. Tags that are blank or not in the lookup are dropped rather than
    /// throwing.
    /// </summary>
    private System.Collections.Generic.List<System.Guid> ResolveCoverageIds(DataGridViewRow row,System.Collections.Generic.IReadOnlyDictionary<string,CoverageZone> zoneByName)=>ZoneColumns().Where(column=>CoverageCount(row.Cells[column.Name].Value)>0).Select(column=>Convert.ToString(column.Tag)!).Where(name=>!string.IsNullOrWhiteSpace(name)&&zoneByName.ContainsKey(name)).Select(name=>zoneByName[name].Id).ToList();
    /// <summary>
    /// Only Name cells of real rows are rewritten, and nothing is done while rows are being
    /// rebuilt. Each ancestor adds four spaces of indent, so a zone two levels down gets eight. A
    /// non-group zone with children is flagged "[Needs group]", and the tooltip carries the full
    /// path.
    /// </summary>
    private void ConfigureHierarchyDisplay()=>_zones.CellFormatting+=(_,args)=>{if(args.RowIndex<0||_zones.Columns[args.ColumnIndex].Name!="Name"||_reorderingZones)return;var row=_zones.Rows[args.RowIndex];var zones=BuildZones();var zone=zones.FirstOrDefault(item=>item.Id==ZoneData(row).Id);if(zone is null)return;args.Value=new string(' ',CoverageZoneHierarchy.Ancestors(zones,zone).Count*4)+(zone.IsGroup?"[Group] ":zones.Any(child=>child.ParentZoneId==zone.Id)?"[Needs group] ":"")+zone.Name;args.FormattingApplied=true;row.Cells["Name"].ToolTipText=CoverageZoneHierarchy.Path(zones,zone);};
    /// <summary>
    /// Only zones sharing the selected zone's parent are swapped, and a move past either end does
    /// nothing. Swapping positions in the flat list and then reordering hierarchically carries each
    /// zone's descendants along, so the whole branch moves. For example, with siblings A, B, C and
    /// B selected, an offset of -1 swaps A and B.
    /// </summary>
    private void MoveZoneBranch(int offset){var zones=BuildZones();var selected=zones.Single(zone=>zone.Id==ZoneData(_zones.CurrentRow).Id);var siblings=zones.Where(zone=>zone.ParentZoneId==selected.ParentZoneId).ToList();var current=siblings.FindIndex(zone=>zone.Id==selected.Id);var target=current+offset;if(target<0||target>=siblings.Count)return;var currentIndex=zones.FindIndex(zone=>zone.Id==siblings[current].Id);var targetIndex=zones.FindIndex(zone=>zone.Id==siblings[target].Id);(zones[currentIndex],zones[targetIndex])=(zones[targetIndex],zones[currentIndex]);ReorderZoneRows(selected.Id,CoverageZoneHierarchy.Ordered(zones));}
    /// <summary>
    /// Row state is keyed by zone Id, so duplicate Ids fail in ToDictionary, and any zone in
    /// `order` without a row fails on lookup. The flag stays set until every row is restored, even
    /// if restoring throws. Column sync, summary refresh and reselection run only after that.
    /// </summary>
    private void ReorderZoneRows(Guid selected,System.Collections.Generic.List<CoverageZone>? order=null){var states=_zones.Rows.Cast<DataGridViewRow>().ToDictionary(row=>ZoneData(row).Id,CaptureZoneState);if(order is null)order=CoverageZoneHierarchy.Ordered(BuildZones());_reorderingZones=true;try{_zones.Rows.Clear();foreach(var zone in order)RestoreZoneState(states[zone.Id]);}finally{_reorderingZones=false;}SyncZoneCoverageColumns();RefreshStackSummary();var row=_zones.Rows.Cast<DataGridViewRow>().FirstOrDefault(item=>ZoneData(item).Id==selected);if(row is not null)_zones.CurrentCell=row.Cells["Name"];}
    /// <summary>
    /// Depth is the largest ancestor count among non-group zones, and 0 when there are none. At
    /// depth 0 the header panel is hidden. Otherwise it gets one header-height band per level and
    /// matches the layer grid's width.
    /// </summary>
    private void RefreshGroupHeaders(){if(_reorderingZones)return;var zones=BuildZones();var depth=zones.Where(zone=>!zone.IsGroup).Select(zone=>CoverageZoneHierarchy.Ancestors(zones,zone).Count).DefaultIfEmpty(0).Max();_groupHeaders.Visible=depth>0;_groupHeaders.Height=depth*GridHeaderHeight;_groupHeaders.Width=_layers.Width;_groupHeaders.Invalidate();}
    /// <summary>
    /// The number of bands comes from the panel height that the header refresh set. In each band,
    /// consecutive leaf zones sharing the same ancestor at that band's index merge into one cell as
    /// wide as their coverage columns. A zone with no ancestor at that index gets its own blank
    /// Control-coloured cell. For example, leaves L1 and L2 under G, then an ungrouped L3, give a
    /// cell "G" spanning two columns and then a blank cell.
    /// </summary>
    private void PaintGroupHeaders(object? sender,PaintEventArgs args){var zones=BuildZones();var ordered=CoverageZoneHierarchy.Ordered(zones).Where(zone=>!zone.IsGroup).ToList();for(int levelCount=_groupHeaders.Height/GridHeaderHeight,row=0;row<levelCount;row++){int x=LayerDesignWidth()+1;for(int start=0;start<ordered.Count;){var ancestors=CoverageZoneHierarchy.Ancestors(zones,ordered[start]);var parent=ancestors.Count>row?ancestors[row]:null;int end=start+1;while(parent is not null&&end<ordered.Count){var candidate=CoverageZoneHierarchy.Ancestors(zones,ordered[end]);if(candidate.Count<=row||candidate[row].Id!=parent.Id)break;end++;}int width=ordered.Skip(start).Take(end-start).Sum(zone=>_layers.Columns[ZoneColumnPrefix+zone.Id.ToString("N")].Width);var rect=new Rectangle(x,row*GridHeaderHeight,width,GridHeaderHeight);var colour=parent?.ColorArgb is int argb?Color.FromArgb(argb):SystemColors.Control;using var brush=new SolidBrush(colour);args.Graphics.FillRectangle(brush,rect);args.Graphics.DrawRectangle(Pens.Gray,rect);var textColour=CoverageHeaderTextColour(colour);TextRenderer.DrawText(args.Graphics,parent?.Name??"",_layers.Font,rect,textColour,TextFormatFlags.EndEllipsis|TextFormatFlags.VerticalCenter|TextFormatFlags.HorizontalCenter);x+=width;start=end;}}}
    /// <summary>
    /// Linearizes each sRGB channel and computes the WCAG relative luminance. It then picks the
    /// text colour with the higher contrast ratio, and ties go to black. For example, white has
    /// luminance 1, so black gives a contrast of 21 against 1 for white and is chosen. Mid-grey
    /// (128) has luminance of about 0.216, giving about 5.3 for black against 3.95 for white, so
    /// black is chosen.
    /// </summary>
    private static Color CoverageHeaderTextColour(Color colour){static double Linear(byte channel){double value=channel/255d;return value<=0.04045?value/12.92:Math.Pow((value+0.055)/1.055,2.4);}var luminance=0.2126*Linear(colour.R)+0.7152*Linear(colour.G)+0.0722*Linear(colour.B);double blackContrast=(luminance+0.05)/0.05,whiteContrast=1.05/(luminance+0.05);return blackContrast>=whiteContrast?Color.Black:Color.White;}
    public bool HasImportedMaterials=>_importedMaterials;
    /// <summary>
    /// Formats the Guid as 32 hex digits without hyphens, so the column name holds only letters,
    /// digits and the underscore.
    /// </summary>
    private static string CustomColumnName(Guid id) => "Custom_" + id.ToString("N");
    /// <summary>
    /// The false and true arguments select clipboard or file transfer. Any exception from an action
    /// is reported in an error box instead of escaping the click handler.
    /// </summary>
    private void AddTransferActions(FlowLayoutPanel actions){(string Text,Action Action)[] buttons={("Copy Layers",()=>TransferOut(false)),("Paste Layers",()=>TransferIn(false)),("Export Layers",()=>TransferOut(true)),("Import Layers",()=>TransferIn(true)),("Custom Columns",ManageCustomColumns)};foreach(var command in buttons){var button=new Button{Text=command.Text,AutoSize=true,Margin=new(8,0,0,0)};button.Click+=(_,_)=>{try{command.Action();}catch(Exception error){MessageBox.Show(this,error.Message,"BelvaTra",MessageBoxButtons.OK,MessageBoxIcon.Error);}};actions.Controls.Add(button);}}
    /// <summary>
    /// Inserts at the Notes index plus the new list count, which keeps custom columns directly
    /// after Notes in list order. If Notes is at index 5, the first custom column lands at 6 and
    /// the second at 7. A Notes column must exist.
    /// </summary>
    private void AddCustomColumn(CustomLaminateColumn column){_customColumns.Add(column);var added=new DataGridViewTextBoxColumn{Name=CustomColumnName(column.Id),HeaderText=column.Name,Width=140,SortMode=DataGridViewColumnSortMode.NotSortable};_layers.Columns.Insert(_layers.Columns["Notes"]!.Index+_customColumns.Count,added);}
    /// <summary>
    /// Empty or null cells read as an empty string.
    /// </summary>
    private System.Collections.Generic.Dictionary<System.Guid,string> ReadCustomValues(DataGridViewRow row)=>_customColumns.ToDictionary(column=>column.Id,column=>Convert.ToString(row.Cells[CustomColumnName(column.Id)].Value)??"");
    /// <summary>
    /// Commits the active edit first and stops if it cannot. Each dialog row carries its column's
    /// Guid in Tag, and Add mints a new one. On Save, the layer values are captured by Guid before
    /// every custom column is removed, and the columns are then re-added in dialog order. The
    /// values are restored by Guid, so renamed or moved columns keep their data, removed ones lose
    /// it and new ones start empty.
    /// </summary>
    private void ManageCustomColumns(){if(!_layers.EndEdit())return;using var dialog=new Form{Text="Custom Columns",Size=new Size(460,390),StartPosition=FormStartPosition.CenterParent};var grid=new DataGridView{Dock=DockStyle.Fill,AllowUserToAddRows=false,RowHeadersVisible=false,AutoSizeColumnsMode=DataGridViewAutoSizeColumnsMode.Fill,SelectionMode=DataGridViewSelectionMode.FullRowSelect};grid.Columns.Add("Name","Column name");foreach(var column in _customColumns){int row=grid.Rows.Add(column.Name);grid.Rows[row].Tag=column.Id;}var buttons=new FlowLayoutPanel{Dock=DockStyle.Bottom,AutoSize=true};ColumnButton("Add",()=>{int row=grid.Rows.Add("New column");grid.Rows[row].Tag=Guid.NewGuid();});ColumnButton("Remove",()=>{foreach(DataGridViewRow row in grid.SelectedRows)if(!row.IsNewRow)grid.Rows.Remove(row);});ColumnButton("Up",()=>MoveGridRow(grid,2,-1));ColumnButton("Down",()=>MoveGridRow(grid,2,1));ColumnButton("Save",()=>dialog.DialogResult=DialogResult.OK);ColumnButton("Cancel",()=>dialog.DialogResult=DialogResult.Cancel);dialog.Controls.Add(grid);dialog.Controls.Add(buttons);if(DesignerWindowHost.ShowChildDialog(dialog,this)!=DialogResult.OK)return;var values=_layers.Rows.Cast<DataGridViewRow>().Select(ReadCustomValues).ToList();foreach(var column in _customColumns)_layers.Columns.Remove(CustomColumnName(column.Id));_customColumns.Clear();foreach(DataGridViewRow row in grid.Rows)AddCustomColumn(new CustomLaminateColumn{Id=(Guid)row.Tag!,Name=Convert.ToString(row.Cells[0].Value)!.Trim()});for(int row=0;row<_layers.Rows.Count;row++)foreach(var column in _customColumns)_layers.Rows[row].Cells[CustomColumnName(column.Id)].Value=values[row].GetValueOrDefault(column.Id,"");RefreshStackSummary();void ColumnButton(string text,Action action){var button=new Button{Text=text,AutoSize=true};button.Click+=(_,_)=>action();buttons.Controls.Add(button);}}
    /// <summary>
    /// The normalized text is added to the combo items first because a combo cell value must be one
    /// of its items.
    /// </summary>
    private void SetAngle(DataGridViewRow row,string angle){var normal=MaterialAngleCatalog.Normalize(angle);var cell=(DataGridViewComboBoxCell)row.Cells["Direction"];if(!cell.Items.Contains(normal))cell.Items.Add(normal);cell.Value=normal;}
    /// <summary>
    /// A cancelled prompt falls back to the cell's Tag, then to "-". The flag marks the change as
    /// programmatic for the duration of the change. If the combo editor is open on this cell, it
    /// keeps its own item list, so that list is reloaded and reselected to show the new value.
    /// </summary>
    private void EditCustomAngle(DataGridViewRow row){var angle=PromptText("User defined angle","Angle description (for example 0°/±30°)","");_syncingLayerCells=true;try{_layers.CancelEdit();var normal=angle ?? Convert.ToString(row.Cells["Direction"].Tag) ?? "-";SetAngle(row,normal);if(_layers.CurrentCell==row.Cells["Direction"] && _layers.EditingControl is ComboBox editor){var cell=(DataGridViewComboBoxCell)row.Cells["Direction"];editor.Items.Clear();editor.Items.AddRange(cell.Items.Cast<object>().ToArray());editor.SelectedItem=cell.Value;}_layers.InvalidateCell(row.Cells["Direction"]);}finally{_syncingLayerCells=false;}}
    /// <summary>
    /// Returns the entered text on OK, or null on Cancel or close. The accept and cancel buttons
    /// make Enter and Escape work.
    /// </summary>
    private string? PromptText(string title,string label,string initial){using var dialog=new Form{Text=title,Size=new Size(460,170),StartPosition=FormStartPosition.CenterParent,FormBorderStyle=FormBorderStyle.FixedDialog,MaximizeBox=false,MinimizeBox=false};var box=new TextBox{Text=initial,Dock=DockStyle.Top};var labelControl=new Label{Text=label,Dock=DockStyle.Top,Height=GridHeaderHeight};var buttons=new FlowLayoutPanel{Dock=DockStyle.Bottom,AutoSize=true};var ok=new Button{Text="OK",DialogResult=DialogResult.OK};var cancel=new Button{Text="Cancel",DialogResult=DialogResult.Cancel};buttons.Controls.Add(ok);buttons.Controls.Add(cancel);dialog.Controls.Add(box);dialog.Controls.Add(labelControl);dialog.Controls.Add(buttons);dialog.AcceptButton=ok;dialog.CancelButton=cancel;return DesignerWindowHost.ShowChildDialog(dialog,this)==DialogResult.OK?box.Text:null;}
    /// <summary>
    /// "No" exports every row with any selected cell. Zones are looked up by their case-insensitive
    /// path, so two paths differing only in case would fail here. Layers are numbered from 1, and
    /// rows that yield no layer are dropped.
    /// </summary>
    private void TransferOut(bool file){if(!_layers.EndEdit())return;var answer=MessageBox.Show(this,"Include all layers?\n\nYes: all layers\nNo: selected rows\nCancel: stop",file?"Export Layers":"Copy Layers",MessageBoxButtons.YesNoCancel);if(answer==DialogResult.Cancel)return;var selected=_layers.SelectedCells.Cast<DataGridViewCell>().Select(cell=>cell.RowIndex).ToHashSet();var zoneList=BuildZones();var zones=zoneList.ToDictionary(zone=>CoverageZoneHierarchy.Path(zoneList,zone),StringComparer.OrdinalIgnoreCase);var layers=_layers.Rows.Cast<DataGridViewRow>().Where(row=>answer==DialogResult.Yes||selected.Contains(row.Index)).Select(row=>BuildLayer(row,row.Index+1,zones)).OfType<LaminateLayer>().ToList();if(layers.Count==0){MessageBox.Show(this,"Select at least one layer with a material.");return;}
    // The clipboard gets both the custom format and plain text. Passing true to SetDataObject
    // keeps the data after this application exits.
    var bundle=LaminateLayerTransfer.Create(layers,_customColumns,_materials);if(file){using var save=new SaveFileDialog{Filter="BelvaTra laminate layers (*.cwlayers.json)|*.cwlayers.json",DefaultExt="cwlayers.json",FileName=_partName.Text+" layers.cwlayers.json"};if(save.ShowDialog(this)==DialogResult.OK) System.IO.File.WriteAllText(save.FileName,bundle.Serialize());}else{var data=new DataObject();data.SetData(ClipboardFormat,bundle.Serialize());data.SetText(bundle.Serialize());Clipboard.SetDataObject(data,true);}}
}
