/*
 * Shows a paged, filterable dossier for one record. Each load sends the entity, id, date range,
 * search text, offset and optional mode to the v10_dossier API call, then rebuilds the heading,
 * related-record buttons, section tabs, metric cards, grid and summary from the reply. Filter,
 * paging, tab and refresh events all lead to ReloadAsync, which stamps each request with a
 * ViewRequests generation and drops any reply that is no longer current. The binding flag mutes
 * handlers while controls are set in code, and valid and loading together gate the paging, detail,
 * export and PDF buttons through SetButtons.
 */
using System;
using System.Data;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
namespace JalvaRio{
public sealed class DossierForm : Form
{
 readonly ApiClient api;
 readonly string entity;
 readonly int recordId;
 /// <summary>
 /// Issues the generation numbers and cancellation token that let a newer load or a filter change
 /// make an in-flight reply stale.
 /// </summary>
 readonly ViewRequests requests = new ViewRequests();
 readonly DateTimePicker from;
 readonly DateTimePicker to;
 readonly TextBox search;
 readonly TabControl tabs;
 readonly DataGridView grid;
 readonly FlowLayoutPanel cards;
 readonly Label heading;
 readonly Label note;
 readonly Label page;
 readonly Label scope;
 readonly FlowLayoutPanel links;
 readonly Panel recordArea;
 readonly Panel inspectorPanel;
 readonly RichTextBox inspector;
 readonly TextBox summary;
 readonly Button refresh;
 readonly Button previous;
 readonly Button next;
 readonly Button detail;
 readonly Button export;
 readonly Button pdf;
 /// <summary>
 /// Rows of the current page; the grid's row index is used directly as an index into this list, so
 /// the two must stay in step.
 /// </summary>
 List<Dictionary<string,object>> records = new List<Dictionary<string,object>>();
 /// <summary>
 /// Section key sent as "mode"; the server's reply overwrites it, so an empty value lets the server
 /// pick the section.
 /// </summary>
 string mode = "";
 /// <summary>
 /// Column spec from the server: entries separated by ';', each "key|label", with a third part
 /// marking a numeric column.
 /// </summary>
 string columns = "";
 /// <summary>
 /// Row offset of the current page; pages are 100 rows, so Previous clamps at 0 and Next is enabled
 /// only while offset+100 is below total.
 /// </summary>
 int offset;
 int total;
 /// <summary>
 /// Set while code changes the dates, search box or tabs, so their change handlers neither
 /// invalidate the list nor start another load.
 /// </summary>
 bool binding;
 bool loading;
 bool closing;
 /// <summary>
 /// True only after a reply has been fully bound; any filter change or new load clears it, which
 /// disables paging, detail, export and PDF.
 /// </summary>
 bool valid;
 bool allColumns;
 /// <summary>
 /// The constructor builds the layout and wires every event. The first load runs on Shown, so the
 /// controls exist before any reply is bound.
 /// </summary>
 public DossierForm(ApiClient client,string kind,int id,string initialMode=""){api=client;entity=kind;recordId=id;mode=initialMode;
  Icon=Brand.AppIcon;Text=kind=="vehicle"?"Araç ve sefer geçmişi":kind=="contact"?"Cari hesap detayı":"Kayıt ayrıntıları";Width=1400;Height=900;MinimumSize=new Size(1080,740);StartPosition=FormStartPosition.CenterParent;BackColor=Theme.Paper;ForeColor=Theme.Ink;Font=new Font("Segoe UI",10);Padding=new Padding(20);
  heading=new Label{Dock=DockStyle.Fill,AutoEllipsis=true,Text=Text,ForeColor=Color.White,Font=new Font("Segoe UI Semibold",23,FontStyle.Bold),Padding=new Padding(18,9,0,0)};var header=new Panel{Dock=DockStyle.Top,Height=94,BackColor=Theme.Navy,Padding=new Padding(0,0,0,8)};var accent=new Panel{Dock=DockStyle.Bottom,Height=3,BackColor=Theme.Amber};
  cards=new FlowLayoutPanel{Name="dossierCards",Dock=DockStyle.Top,Height=148,AutoScroll=true,WrapContents=true};
  var filter=new FlowLayoutPanel{Dock=DockStyle.Top,Height=70,WrapContents=false,AutoScroll=true};
  // The default range starts on 1 January 2000 and ends today; the "Tüm dönemler" button restores
  // these same values.
  from=new DateTimePicker{Name="dossierFrom",Format=DateTimePickerFormat.Custom,CustomFormat="dd.MM.yyyy",Value=new DateTime(2000,1,1),Width=125};to=new DateTimePicker{Name="dossierTo",Format=DateTimePickerFormat.Custom,CustomFormat="dd.MM.yyyy",Value=DateTime.Today,Width=125};search=new TextBox{Name="dossierSearch",Width=260};
  filter.Controls.Add(FieldBox("Başlangıç",from));filter.Controls.Add(FieldBox("Bitiş",to));filter.Controls.Add(FieldBox("Belge, kömür, plaka, açıklama ara",search));refresh=Theme.Button("Kayıtları getir");refresh.Margin=new Padding(8,22,0,0);filter.Controls.Add(refresh);var all=Theme.Button("Tüm dönemler");all.Margin=new Padding(8,22,0,0);filter.Controls.Add(all);
  pdf=Theme.Button("PDF / Yazdır",true);pdf.Name="documentPreview";pdf.Margin=new Padding(8,22,0,0);pdf.Visible=entity=="contact"||entity=="invoice";filter.Controls.Add(pdf);
  // The preview receives only the entity, id and date range. The search text and the selected
  // section are not passed.
  pdf.Click+=(s,e)=>{using(var preview=new DocumentPreviewForm(api,Json.Obj("entity",entity,"id",recordId,"from",from.Value.ToString("yyyy-MM-dd"),"to",to.Value.ToString("yyyy-MM-dd"))))preview.ShowDialog(this);};
  summary=new TextBox{Name="dossierSummary",Dock=DockStyle.Top,Height=30,ForeColor=Theme.Ink,BackColor=Theme.Paper,BorderStyle=BorderStyle.None,ReadOnly=true,Multiline=true,ScrollBars=ScrollBars.Vertical};
  tabs=new WorkspaceTabs{Name="dossierTabs",Dock=DockStyle.Fill,Multiline=true,Padding=new Point(16,10)};
  recordArea=new Panel{Dock=DockStyle.Fill,BackColor=Color.White};inspectorPanel=new Panel{Name="recordInspectorPanel",Dock=DockStyle.Right,Width=300,Padding=new Padding(18,12,5,8),BackColor=Color.FromArgb(232,239,247)};
  inspector=new RichTextBox{Name="recordInspector",Dock=DockStyle.Fill,ReadOnly=true,BorderStyle=BorderStyle.None,BackColor=inspectorPanel.BackColor,Font=new Font("Segoe UI",10),ForeColor=Theme.Ink};inspectorPanel.Controls.Add(inspector);inspectorPanel.Controls.Add(new Label{Dock=DockStyle.Top,Height=30,Text="SEÇİLİ KAYIT",Font=new Font("Segoe UI Semibold",9),ForeColor=Theme.Muted});
  links=new FlowLayoutPanel{Name="relatedRecords",Dock=DockStyle.Top,AutoSize=true,WrapContents=true,MaximumSize=new Size(0,100),Visible=false};
  scope=new Label{Dock=DockStyle.Bottom,Height=26,ForeColor=Color.FromArgb(189,204,223),BackColor=Theme.Navy,Padding=new Padding(20,0,0,0),Text="Seçili dönemin özeti · Arama aşağıdaki listeyi süzer."};
  grid=Theme.Grid();grid.Name="dossierGrid";grid.MultiSelect=false;grid.ReadOnly=true;grid.AutoSizeColumnsMode=DataGridViewAutoSizeColumnsMode.None;
  recordArea.Controls.Add(grid);recordArea.Controls.Add(inspectorPanel);
  note=new Label{Name="dossierNote",Dock=DockStyle.Bottom,Height=40,ForeColor=Theme.Muted,Padding=new Padding(0,6,0,0)};
  // Toggling allColumns only re-runs ArrangeColumns on the grid already bound, with no new
  // request.
  var nav=new FlowLayoutPanel{Dock=DockStyle.Bottom,Height=48,WrapContents=false};previous=Theme.Button("← Önceki");next=Theme.Button("Sonraki →");page=new Label{Width=160,Height=40,TextAlign=ContentAlignment.MiddleCenter};detail=Theme.Button("Kaydı aç",true);export=Theme.Button("Bu sayfayı Excel'e aktar");export.Width=200;var columnsButton=Theme.Button("Tüm sütunlar");columnsButton.Click+=(s,e)=>{allColumns=!allColumns;columnsButton.Text=allColumns?"Özet sütunlar":"Tüm sütunlar";ArrangeColumns();};var close=Theme.Button("Kapat");nav.Controls.AddRange(new Control[]{previous,page,next,detail,export,columnsButton,close});
  // Controls docked later are laid out first, so BringToFront makes the Fill tab control take only
  // the space the bars leave. The reset button raises binding around its changes so
  // InvalidateFilters stays quiet, then reloads once from offset 0.
  Controls.Add(tabs);Controls.Add(summary);Controls.Add(filter);Controls.Add(links);Controls.Add(cards);header.Controls.Add(heading);header.Controls.Add(scope);header.Controls.Add(accent);Controls.Add(header);Controls.Add(note);Controls.Add(nav);tabs.BringToFront();CancelButton=close;close.Click+=(s,e)=>Close();refresh.Click+=async(s,e)=>{offset=0;await ReloadAsync();};all.Click+=async(s,e)=>{binding=true;from.Value=new DateTime(2000,1,1);to.Value=DateTime.Today;search.Clear();binding=false;offset=0;await ReloadAsync();};previous.Click+=async(s,e)=>{offset=Math.Max(0,offset-100);await ReloadAsync();};next.Click+=async(s,e)=>{offset+=100;await ReloadAsync();};tabs.SelectedIndexChanged+=async(s,e)=>{if(!binding&&tabs.SelectedTab!=null){mode=Convert.ToString(tabs.SelectedTab.Tag);tabs.SelectedTab.Controls.Add(recordArea);offset=0;await ReloadAsync();}};
  from.ValueChanged+=(s,e)=>InvalidateFilters();to.ValueChanged+=(s,e)=>InvalidateFilters();search.TextChanged+=(s,e)=>InvalidateFilters();search.KeyDown+=async(s,e)=>{if(e.KeyCode==Keys.Return){e.SuppressKeyPress=true;offset=0;await ReloadAsync();}};grid.SelectionChanged+=(s,e)=>{SetButtons();ShowInspector();};detail.Click+=async(s,e)=>await ShowRowDetailsAsync();grid.CellDoubleClick+=async(s,e)=>{if(e.RowIndex>=0)await ShowRowDetailsAsync();};export.Click+=(s,e)=>Export();
// Setting closing on close stops later handlers and late replies from touching the disposed
// controls. The inspector panel is shown only when the client area is at least 1250 pixels wide.
Shown+=async(s,e)=>await ReloadAsync();FormClosed+=(s,e)=>{closing=true;requests.Dispose();};SetButtons();SizeChanged+=(s,e)=>{LayoutCards();inspectorPanel.Visible=ClientSize.Width>=1250;};}
 /// <summary>
 /// Fits the cards into at most two visible rows. For example, with a 1100-pixel panel and 7 cards:
 /// 1100/220 gives 5 columns, ceil(7/5) gives 2 rows, and ceil(7/2) gives 4 cards per row, each
 /// (1100-22)/4-10 = 259 wide. With no cards the strip shrinks to 8 pixels.
 /// </summary>
 void LayoutCards(){int n=cards.Controls.Count,columns=Math.Max(1,cards.ClientSize.Width/220);int rows=Math.Max(1,(n+columns-1)/columns);int visibleRows=Math.Max(1,(n+rows-1)/rows);int height=ClientSize.Height<800?88:102;int width=Math.Max(200,(cards.ClientSize.Width-22)/visibleRows-10);foreach(Control c in cards.Controls)c.Size=new Size(width,height);cards.Height=n==0?8:Math.Min(2,rows)*(height+6)+4;}
 static Panel FieldBox(string label,Control control){var p=new Panel{Width=control.Width,Height=62,Margin=new Padding(0,0,10,0)};control.Dock=DockStyle.Bottom;p.Controls.Add(control);p.Controls.Add(new Label{Dock=DockStyle.Top,Height=25,Text=label,ForeColor=Theme.Muted,Font=new Font("Segoe UI",9)});return p;}
 /// <summary>
 /// Starting a new generation makes any pending reply stale. The list is then cleared and valid is
 /// reset, so nothing can be paged or exported until the user reloads with the new filters.
 /// </summary>
 void InvalidateFilters(){if(binding||closing)return;requests.Begin();loading=false;valid=false;grid.DataSource=null;records.Clear();Clear(cards);summary.Text="Filtre değişti. Kayıtları getir ile listeyi yenileyin.";note.Text="";SetButtons();}
 /// <summary>
 /// Each removed control is disposed, because removing a child alone does not free its handle.
 /// </summary>
 static void Clear(Control host){while(host.Controls.Count>0){Control c=host.Controls[0];host.Controls.Remove(c);c.Dispose();}}
 void SetButtons(){if(closing)return;pdf.Enabled=valid&&!loading;refresh.Enabled=!loading;previous.Enabled=valid&&!loading&&offset>0;next.Enabled=valid&&!loading&&offset+100<total;detail.Enabled=valid&&!loading&&grid.SelectedRows.Count>0;export.Enabled=valid&&!loading&&grid.Rows.Count>0;}
 /// <summary>
 /// The view is cleared before the date check. A reversed range therefore leaves an empty list with
 /// loading false, so Refresh stays usable.
 /// </summary>
 public async Task ReloadAsync(){if(closing)return;var generation=requests.Begin();loading=false;valid=false;grid.DataSource=null;records.Clear();Clear(cards);page.Text="";SetButtons();if(from.Value.Date>to.Value.Date){note.Text="Başlangıç tarihi bitiş tarihinden sonra olamaz.";summary.Text="Tarih aralığını düzeltin.";return;}
 // After the await, a closed form or a newer generation means this reply is dropped without
 // touching the view. When the server sends no caption, one is chosen from the entity kind.
 loading=true;SetButtons();summary.Text="Kayıtlar yükleniyor…";note.Text="";try{var filters=Json.Obj("entity",entity,"id",recordId,"from",from.Value.ToString("yyyy-MM-dd"),"to",to.Value.ToString("yyyy-MM-dd"),"q",search.Text.Trim(),"offset",offset);if(mode!="")filters["mode"]=mode;var response=await api.SendAsync("v10_dossier",filters,requests.Token);if(closing||!requests.IsCurrent(generation))return;var data=Json.Get(response,"data");mode=Json.Text(data,"mode");heading.Text=Json.Text(data,"title");var caption=Json.Text(data,"caption");if(caption=="")caption=entity=="vehicle"?"Araç ve sefer geçmişi":"Cari hesap";Text=caption+" · "+heading.Text;scope.Text=caption+"  /  "+(Json.Text(data,"scope")==""?"Seçili dönemin özeti":Json.Text(data,"scope"));
// Related-record buttons are rebuilt on every load. Binding is raised here and stays up through
// the tab code that follows.
Clear(links);foreach(var target in Json.Rows(Json.Get(data,"links"))){var button=Theme.Button(Json.Text(target,"label")+" ↗");button.Click+=(s,e)=>OpenRelated(Json.Text(target,"entity"),Json.Id(target,"id"));links.Controls.Add(button);}links.Visible=links.Controls.Count>0;binding=true;
// Tabs are created only on the first successful load. Selecting the tab that matches the server's
// mode moves the shared record area into it, and binding keeps that selection from firing another
// reload.
if(tabs.TabPages.Count==0)foreach(var t in Json.Rows(Json.Get(data,"sections")))tabs.TabPages.Add(new TabPage(Json.Text(t,"label")){Tag=Json.Text(t,"key"),Padding=new Padding(10),BackColor=Color.White});foreach(TabPage t in tabs.TabPages)if(Convert.ToString(t.Tag)==mode){tabs.SelectedTab=t;t.Controls.Add(recordArea);break;}binding=false;
// The number format follows the card's unit: "adet" uses N0, ton or kg uses N3, and anything else
// uses N2. Rows that carry format_key have their value replaced with its display text before
// binding. The page label reads, for example, "101–137 / 137" for offset 100 with 37 rows, and "0
// / 0" when total is 0.
foreach(var c in Json.Rows(Json.Get(data,"cards"))){string unit=Json.Text(c,"unit");string format=unit=="adet"?"N0":(new[]{"Ton","ton","Kg","kg"}.Contains(unit)?"N3":"N2");var card=new MetricCard(Json.Text(c,"label"),Json.Number(c,"value").ToString(format)+" "+unit,"",entity=="account"?"accounts":"reports",Json.Text(c,"label").Contains("Satın")||Json.Text(c,"label").Contains("Alış")?Color.FromArgb(44,131,143):Json.Text(c,"label").Contains("çek")?Color.FromArgb(116,91,163):Json.Text(c,"label").Contains("bakiye")||Json.Text(c,"label").Contains("alacağ")?Color.FromArgb(52,132,98):Color.FromArgb(187,133,33)){Width=207,Height=76,Margin=new Padding(0,0,10,6)};cards.Controls.Add(card);}LayoutCards();columns=Json.Text(data,"columns");records=Json.Rows(Json.Get(data,"rows"));foreach(var row in records)if(row.ContainsKey("format_key"))row["value"]=Catalog.Display(Json.Text(row,"format_key"),Json.Get(row,"value"));grid.DataSource=MainForm.Table(columns,records);RecordView.Configure(grid,columns,true);ArrangeColumns();total=Json.Id(data,"total");page.Text=(total==0?"0":offset+1+"–"+Math.Min(offset+records.Count,total))+" / "+total;
// Each group is labelled by whichever of six keys it fills. It sums quantity when present and
// amount otherwise, and the ₺ suffix is added only to amounts in the instruments mode.
var sums=new List<string>();foreach(var group in Json.Rows(Json.Get(data,"groups"))){string label=string.Join(" · ",new[]{"kind","direction","status","type","currency","unit"}.Where(k=>Json.Text(group,k)!="").Select(k=>Catalog.Display(k,Json.Get(group,k))));string sumKey=group.ContainsKey("quantity")?"quantity":"amount";sums.Add(label+": "+Json.Number(group,sumKey).ToString("N2")+(sumKey=="amount"&&mode=="instruments"?" ₺":""));}
// When neither a server summary nor groups exist, the summary falls back to the total and the date
// range. Selecting the first row after valid is set lets SelectionChanged enable the row buttons.
summary.Text=Json.Text(data,"summary")+(sums.Count>0?string.Join("   |   ",sums):"");if(summary.Text=="")summary.Text=total+" kayıt · "+from.Value.ToString("dd.MM.yyyy")+" – "+to.Value.ToString("dd.MM.yyyy");note.Text=Json.Text(data,"note")+(total==0?" Bu aralıkta kayıt bulunamadı.":"");grid.ClearSelection();valid=true;if(grid.Rows.Count>0)grid.Rows[0].Selected=true;ShowInspector();}
 catch(OperationCanceledException){}
 catch(Exception ex){if(!closing&&requests.IsCurrent(generation)){summary.Text="Detay yüklenemedi.";note.Text=ex.Message;}}
 finally{if(!closing&&requests.IsCurrent(generation)){loading=false;SetButtons();}}}
 /// <summary>
 /// Opens a nested modal dossier on the same client. An empty kind or an id of 0 or less is
 /// ignored.
 /// </summary>
 void OpenRelated(string kind,int id){if(kind==""||id<=0||closing)return;using(var form=new DossierForm(api,kind,id))form.ShowDialog(this);}
 /// <summary>
 /// Grid columns are matched to the spec by position. The id column is always hidden, and the items
 /// and ledger modes show only their listed keys unless all columns are requested.
 /// </summary>
 void ArrangeColumns(){var all=columns.Split(';').Select(c=>c.Split('|')).ToArray();var allowed=mode=="items"?new[]{"product_name","quantity","unit","unit_price","vat_rate","line_total"}:mode=="ledger"?new[]{"date","type","contact_name","incoming","outgoing","balance"}:null;for(int i=0;i<grid.Columns.Count&&i<all.Length;i++)grid.Columns[i].Visible=all[i][0]!="id"&&(allColumns||allowed==null||allowed.Contains(all[i][0]));}
 /// <summary>
 /// Builds the inspector text as a label line and a value line per column, with a blank line
 /// between fields. Numeric columns use the key's number format; others use the catalog display
 /// text.
 /// </summary>
 string RowText(Dictionary<string,object> row){var fields=columns.Split(';').Select(c=>c.Split('|'));return string.Join("\r\n\r\n",fields.Select(c=>c[1]+"\r\n"+(c.Length>2?Json.Number(row,c[0]).ToString(RecordView.NumberFormat(c[0])):Catalog.Display(c[0],Json.Get(row,c[0])))));}
 /// <summary>
 /// The index check guards against a selection that no longer matches the records list.
 /// </summary>
 void ShowInspector(){if(grid.SelectedRows.Count==0){inspector.Text="Ayrıntılarını görmek için bir satır seçin.\r\n\r\nBağlı belgeyi çift tıklayarak açabilirsiniz.";return;}int index=grid.SelectedRows[0].Index;if(index<0||index>=records.Count)return;inspector.Text=RowText(records[index]);}
 /// <summary>
 /// Relies on detail.Enabled, which implies a valid, idle grid with a selected row, before reading
 /// SelectedRows[0]. A row carrying both _target_entity and a positive _target_id opens that
 /// record's dossier; otherwise its fields are shown in a dialog. The work is synchronous, and a
 /// completed task is returned.
 /// </summary>
 public Task ShowRowDetailsAsync(){if(!detail.Enabled)return Task.FromResult(0);int index=grid.SelectedRows[0].Index;if(index<0||index>=records.Count)return Task.FromResult(0);var row=records[index];string target=Json.Text(row,"_target_entity");int targetId=Json.Id(row,"_target_id");if(target!=""&&targetId>0){OpenRelated(target,targetId);return Task.FromResult(0);} var fields=columns.Split(';').Select(c=>c.Split('|')).Select(c=>Json.Obj("field",c[1],"value",c.Length>2?Json.Number(row,c[0]).ToString(RecordView.NumberFormat(c[0])):Catalog.Display(c[0],Json.Get(row,c[0])))).ToList();using(var dialog=new DetailForm("Kayıt detayı",heading.Text,fields))dialog.ShowDialog(this);return Task.FromResult(0);}
 /// <summary>
 /// Writes only the rows of the page bound to the grid, not the whole result. Any write error is
 /// shown in the note.
 /// </summary>
 void Export(){try{var table=grid.DataSource as DataTable;if(!valid||table==null)return;using(var dialog=new SaveFileDialog{Filter="Excel uyumlu CSV|*.csv",FileName="JalvaRio-"+entity+"-"+mode+".csv"}){if(dialog.ShowDialog(this)==DialogResult.OK){TableExport.Write(dialog.FileName,table);note.Text="Bu sayfadaki "+table.Rows.Count+" kayıt dışa aktarıldı.";}}}catch(Exception ex){note.Text=ex.Message;}}
}
}
