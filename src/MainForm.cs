/*
 * Builds the main window of a desktop business client: a left menu filtered by the signed-in
 * user's permissions, a header, a toolbar, a dashboard area of KPI cards and a shipment chart, and
 * a paged record grid. LoadViewAsync is the central path. It resets the screen, requests
 * bootstrap, report or list data from the api client, and hands the rows to BindGrid, which builds
 * a DataTable through Table and rebuilds the status filter. Each load or date-range change takes a
 * ticket from views, and a response whose ticket is no longer current is dropped. Toolbar actions
 * run through ActionAsync, so only one runs at a time. UpdateButtons then re-derives every
 * button's visibility and enabled state from the current module, the selected row, the busy flags
 * and the permission set.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace JalvaRio;

public sealed class MainForm:Form{
 /// <summary>
 /// views issues tickets and a cancellation token for view loads; fixture switches the window to
 /// sample-data mode and keeps the stored session untouched on logout.
 /// </summary>
 readonly ApiClient api;readonly SessionStore store;readonly bool fixture;readonly ViewRequests views=new();
 readonly FlowLayoutPanel navigation,toolbar,kpis;readonly Panel overview,dashboardZone;readonly ShipmentChart shipmentChart;readonly SearchField searchField;readonly Label breadcrumb,connection,listTitle,listNote,listCount,attention;
 readonly Dictionary<string,Label>groups=new();readonly Dictionary<string,Button>quick=new();readonly Label title,subtitle,company,status,empty;readonly DataGridView grid;
 readonly TextBox search;readonly Button refresh,add,edit,remove,special,details,login,export;readonly ComboBox statusFilter;
 /// <summary>
 /// An empty contactType means all contacts. bindingFilter is raised while statusFilter items are
 /// rebuilt, so its SelectedIndexChanged handler does not re-filter mid-rebuild.
 /// </summary>
 readonly FlowLayoutPanel contactTypes;string contactType="";bool bindingFilter;
 /// <summary>
 /// listOffset is a row offset that moves in steps of 100. listHasMore comes from the server's
 /// has_more flag and enables the next-page button.
 /// </summary>
 int listOffset;bool listHasMore;readonly FlowLayoutPanel listPager;readonly Button listPrevious,listNext;readonly Label listPage;
 readonly DateTimePicker from,to;
 readonly ProgressBar progress;
 readonly Dictionary<string,Button>nav=new();
 /// <summary>
 /// permissions is replaced on every bootstrap. rows holds the raw server rows behind the grid;
 /// Selected() matches the grid's ID cell against them.
 /// </summary>
 HashSet<string>permissions=new();List<Dictionary<string,object?>>rows=new();
 Module current=Catalog.Find("dashboard");
 /// <summary>
 /// loading covers a LoadViewAsync run, actionBusy covers an ActionAsync run, closing is set once
 /// the form accepts closing, and arrangingDashboard stops LayoutKpis from re-entering itself.
 /// </summary>
 bool owner,admin,authenticated,loading,actionBusy,closing,arrangingDashboard;
 /// <summary>
 /// These report and stock workflow controls are created in InitializeWorkflows at the end of the
 /// constructor.
 /// </summary>
 ComboBox reportKind=null!,reportPeriod=null!;
 Panel fromBox=null!,toBox=null!;
 System.Windows.Forms.Timer reportTimer=null!;
 /// <summary>
 /// reportData caches the last report payload, so switching report kind can re-render without a new
 /// request.
 /// </summary>
 object? reportData;
 /// <summary>
 /// settingPeriod stops the period dropdown and the date pickers from retriggering each other's
 /// change handlers.
 /// </summary>
 bool settingPeriod;
 Button stockIn=null!,stockTransfer=null!;

 public MainForm(ApiClient client,SessionStore session,bool isFixture){
  // In fixture mode the title gets a test suffix and the window is not maximized.
  api=client;store=session;fixture=isFixture;Icon=Brand.AppIcon;Text="KÖMÜR ERP 4.3.1"+(fixture?" · Test":"");Width=1440;Height=900;
  MinimumSize=new Size(1080,680);StartPosition=FormStartPosition.CenterScreen;if(!isFixture)WindowState=FormWindowState.Maximized;Font=new("Segoe UI",10F);
  // KeyPreview lets the form's KeyDown handler see F5 and Ctrl+F before the focused control does.
  ForeColor=Theme.Ink;BackColor=Theme.Paper;AutoScaleMode=AutoScaleMode.Dpi;KeyPreview=true;
  var menu=new Panel{Dock=DockStyle.Left,Width=244,BackColor=Theme.Navy};
  var brandPanel=new Panel{Dock=DockStyle.Top,Height=88,BackColor=Theme.Navy};
  brandPanel.Paint+=(_,e)=>Brand.Draw(e.Graphics,new Rectangle(15,20,44,44));
  brandPanel.Controls.Add(new Label{Text="KÖMÜR ERP",Bounds=new Rectangle(65,20,170,30),ForeColor=Color.White,Font=new("Segoe UI Semibold",17F,FontStyle.Bold)});
  brandPanel.Controls.Add(new Label{Text="İŞLETME YÖNETİMİ",Bounds=new Rectangle(67,52,165,18),ForeColor=Color.FromArgb(136,148,165),Font=new("Segoe UI",8F)});
  var footer=new Panel{Dock=DockStyle.Bottom,Height=102,Padding=new(18,8,18,10),BackColor=Theme.Navy};
  company=new(){Dock=DockStyle.Fill,ForeColor=Color.FromArgb(210,216,225),Font=new("Segoe UI",9F),Text="Bağlantı hazırlanıyor…",AutoEllipsis=true};
  // One button serves as both sign-out and sign-in; its text is switched by LoginAsync,
  // LoadViewAsync and the 401 handling.
  login=Theme.Button("Oturumu Kapat",false);login.Dock=DockStyle.Bottom;login.AutoSize=false;login.Height=34;login.MinimumSize=Size.Empty;((ActionButton)login).Subtle=true;((ActionButton)login).IconKey="logout";footer.Controls.Add(company);footer.Controls.Add(login);
  navigation=new(){Dock=DockStyle.Fill,AutoScroll=true,FlowDirection=FlowDirection.TopDown,WrapContents=false,Padding=new(12,0,0,4),BackColor=Theme.Navy};
  // The Fill navigation panel is added first, so it is docked last and takes the space the top
  // brand panel and bottom footer leave.
  menu.Controls.Add(navigation);menu.Controls.Add(footer);menu.Controls.Add(brandPanel);Controls.Add(menu);
  // BringToFront puts the Fill main panel at the front of the z-order, so it is laid out after the
  // left menu and does not sit under it.
  var main=new Panel{Dock=DockStyle.Fill,Padding=new(28,18,28,10)};Controls.Add(main);main.BringToFront();
  var head=new Panel{Dock=DockStyle.Top,Height=96};
  breadcrumb=new(){Text="ÇALIŞMA ALANI / GENEL BAKIŞ",Font=new("Segoe UI Semibold",8F),ForeColor=Theme.Muted,Bounds=new Rectangle(0,0,500,20)};
  title=new(){Text="İşletme Özeti",Font=new("Segoe UI Semibold",25F,FontStyle.Bold),Bounds=new Rectangle(0,22,650,44),AutoEllipsis=true};
  subtitle=new(){ForeColor=Theme.Muted,Font=new("Segoe UI",9.5F),Bounds=new Rectangle(2,67,650,24),AutoEllipsis=true};
  var date=new Label{Font=new("Segoe UI",9F),ForeColor=Theme.Muted,Text=DateTime.Today.ToString("dd MMMM yyyy, dddd"),TextAlign=ContentAlignment.MiddleRight};
  connection=new(){Text="●  Bağlanıyor",Font=new("Segoe UI Semibold",9F),ForeColor=Theme.Muted,TextAlign=ContentAlignment.MiddleRight};
  head.Controls.AddRange(new Control[]{breadcrumb,title,subtitle,date,connection});
  // The date and connection labels are pinned to the right edge on every resize. The title and
  // subtitle widths shrink with the header but never go below 350 and 300.
  head.SizeChanged+=(_,_)=>{date.SetBounds(Math.Max(0,head.Width-240),8,240,24);connection.SetBounds(Math.Max(0,head.Width-200),36,200,24);title.Width=Math.Max(350,head.Width-220);subtitle.Width=Math.Max(300,head.Width-10);};
  toolbar=new(){Dock=DockStyle.Top,AutoSize=true,AutoSizeMode=AutoSizeMode.GrowAndShrink,MinimumSize=new(0,52),WrapContents=true,Padding=new(0,0,0,4)};
  searchField=new();search=searchField.Input;refresh=Theme.Button("Yenile",false);((ActionButton)refresh).IconKey="refresh";refresh.Padding=new(35,6,12,6);add=Theme.Button("Yeni kayıt",true);((ActionButton)add).IconKey="plus";add.Padding=new(35,6,12,6);edit=Theme.Button("Düzenle",false);remove=Theme.Button("Sil",false);details=Theme.Button("Detay",false);special=Theme.Button("İşlem",false);export=Theme.Button("Excel'e aktar",false);export.AccessibleName="Görünen kayıtları CSV olarak dışa aktar";
  statusFilter=new(){DropDownStyle=ComboBoxStyle.DropDownList,Width=155,FlatStyle=FlatStyle.Flat,BackColor=Color.White,Margin=new(0,7,8,0),AccessibleName="Durum filtresi",Visible=false};
  from=new(){Format=DateTimePickerFormat.Custom,CustomFormat="dd.MM.yyyy",Width=124,Value=new(DateTime.Today.Year,DateTime.Today.Month,1),AccessibleName="Başlangıç tarihi",Margin=new(0,7,8,0)};to=new(){Format=DateTimePickerFormat.Custom,CustomFormat="dd.MM.yyyy",Width=124,Value=DateTime.Today,AccessibleName="Bitiş tarihi",Margin=new(0,7,10,0)};
  // Each contact-type button stores its key in Tag. A click sets contactType and reloads contacts
  // from the first page; LoadViewAsync then marks the matching button as primary.
  contactTypes=new(){Name="contactTypes",Dock=DockStyle.Top,Height=50,WrapContents=false,Visible=false};foreach(var(k,label)in new[]{("","Tüm cariler"),("customer","Müşteriler"),("supplier","Tedarikçiler"),("both","Her ikisi")}){var button=Theme.Button(label,false);button.Name="contactType_"+k;button.Tag=k;button.Width=145;button.Click+=async(_,_)=>{contactType=k;await LoadViewAsync("contacts");};contactTypes.Controls.Add(button);}
  toolbar.Controls.AddRange(new Control[]{searchField,statusFilter,from,to,refresh,add,edit,details,special,remove,export});
  var bottom=new Panel{Dock=DockStyle.Bottom,Height=34};status=new(){Dock=DockStyle.Fill,Padding=new(0,8,0,0),ForeColor=Theme.Muted,Font=new("Segoe UI",8.5F),Text="Hazırlanıyor…",AccessibleName="İşlem durumu"};
  var shortcuts=new Label{Dock=DockStyle.Right,Width=200,Text="F5  Yenile     Ctrl+F  Ara",TextAlign=ContentAlignment.MiddleRight,ForeColor=Theme.Muted,Font=new("Segoe UI",8.5F)};
  bottom.Controls.Add(status);bottom.Controls.Add(shortcuts);progress=new(){Dock=DockStyle.Top,Height=2,Style=ProgressBarStyle.Marquee,Visible=false};bottom.Controls.Add(progress);
  dashboardZone=new(){Dock=DockStyle.Top,Height=0};kpis=new(){Height=128,WrapContents=true,Visible=false};
  overview=new(){Height=190,Padding=new(0,0,0,14),Visible=false};shipmentChart=new(){Dock=DockStyle.Fill};
  var right=new Panel{Dock=DockStyle.Right,Width=332,Padding=new(14,0,0,0)};var quickCard=new SurfacePanel{Dock=DockStyle.Fill,Padding=new(15,10,15,8)};attention=new(){Dock=DockStyle.Top,Height=24,Text="Hızlı işlemler",Font=new("Segoe UI Semibold",10F),ForeColor=Theme.Ink,BackColor=Color.White};
  var actions=new FlowLayoutPanel{Dock=DockStyle.Fill,BackColor=Color.White,FlowDirection=FlowDirection.TopDown,WrapContents=false,Padding=new(0,6,0,0)};
  // Each quick button first loads its target module and then opens a new-record editor there.
  // ActionAsync refuses while loading, so the editor only opens once the load has finished.
  foreach(var target in new[]{"shipments","purchases","transactions"}){string label=target=="shipments"?"Yeni sevkiyat":target=="purchases"?"Mal kabul oluştur":"Tahsilat / ödeme kaydet";var button=Theme.Button(label,target=="shipments");button.AutoSize=false;button.MinimumSize=Size.Empty;button.Width=278;button.Height=32;button.Margin=new(0,0,0,4);((ActionButton)button).IconKey=target;button.Click+=async(_,_)=>{await LoadViewAsync(target);await ActionAsync(()=>EditRecordAsync(false));};quick[target]=button;actions.Controls.Add(button);}quickCard.Controls.Add(actions);quickCard.Controls.Add(attention);right.Controls.Add(quickCard);overview.Controls.Add(shipmentChart);overview.Controls.Add(right);
  var content=new SurfacePanel{Dock=DockStyle.Fill,Padding=new(15,6,15,12)};
  var listHead=new Panel{Dock=DockStyle.Top,Height=60,BackColor=Color.White};
  listTitle=new(){Text="Son sevkiyatlar",Bounds=new Rectangle(0,8,500,25),Font=new("Segoe UI Semibold",12F,FontStyle.Bold),ForeColor=Theme.Ink,AutoEllipsis=true};listNote=new(){Text="İşletmenizin son hareketleri",Bounds=new Rectangle(1,34,600,20),Font=new("Segoe UI",9F),ForeColor=Theme.Muted,AutoEllipsis=true};
  listCount=new(){Dock=DockStyle.Right,Width=106,TextAlign=ContentAlignment.MiddleRight,ForeColor=Theme.Muted,Font=new("Segoe UI Semibold",9F)};listHead.Controls.AddRange(new Control[]{listTitle,listNote,listCount});listHead.SizeChanged+=(_,_)=>{listTitle.Width=Math.Max(100,listHead.Width-120);listNote.Width=Math.Max(100,listHead.Width-120);};
  listPager=new(){Name="listPager",Dock=DockStyle.Bottom,Height=48,FlowDirection=FlowDirection.RightToLeft,BackColor=Color.White};
  listPrevious=Theme.Button("← Önceki",false);listNext=Theme.Button("Sonraki →",false);listPage=new(){Width=170,Height=40,TextAlign=ContentAlignment.MiddleCenter,ForeColor=Theme.Muted};
  listPager.Controls.AddRange(new Control[]{listNext,listPage,listPrevious});content.Controls.Add(listPager);
  // The pager moves 100 rows at a time and passes keepPage so LoadViewAsync keeps the offset. The
  // previous button clamps the offset at 0.
  listPrevious.Click+=async(_,_)=>{listOffset=Math.Max(0,listOffset-100);await LoadViewAsync(current.Key,true);};listNext.Click+=async(_,_)=>{listOffset+=100;await LoadViewAsync(current.Key,true);};
  var tableHost=new Panel{Dock=DockStyle.Fill,BackColor=Color.White};grid=Theme.Grid();grid.AccessibleName="Kayıtlar";
  empty=new(){Dock=DockStyle.Fill,TextAlign=ContentAlignment.MiddleCenter,ForeColor=Theme.Muted,Font=new("Segoe UI",12F),BackColor=Color.White,Visible=false};
  tableHost.Controls.Add(grid);tableHost.Controls.Add(empty);content.Controls.Add(tableHost);
  // tableHost is brought to front so its Fill is laid out after the top-docked list header and
  // contact-type strip.
  content.Controls.Add(contactTypes);content.Controls.Add(listHead);tableHost.BringToFront();
  dashboardZone.Controls.Add(kpis);
  dashboardZone.Controls.Add(overview);
  // Any resize of the dashboard zone recalculates the card grid.
  dashboardZone.SizeChanged+=(_,_)=>LayoutKpis();
  main.Controls.Add(content);main.Controls.Add(dashboardZone);main.Controls.Add(toolbar);main.Controls.Add(head);main.Controls.Add(bottom);
  // Modules are walked in catalog order, and a group header is added whenever a module's group
  // differs from the last header added. The dashboard's empty group gets no header.
  string last="";foreach(Module item in Catalog.Modules){string group=Group(item.Key);if(group.Length>0&&group!=last){groups[group]=new(){Text=group,Width=216,Height=22,Padding=new(13,4,0,0),Font=new("Segoe UI Semibold",7.5F),ForeColor=Color.FromArgb(112,126,145),Visible=false,Margin=Padding.Empty};navigation.Controls.Add(groups[group]);last=group;}
   var button=new NavigationButton(item.Title,item.Key){Visible=false};button.Click+=async(_,_)=>{search.Clear();await LoadViewAsync(item.Key);};nav[item.Key]=button;navigation.Controls.Add(button);}
  // Refresh is ignored while a load is running. Enter in the search box reloads the current module
  // from its first page.
  SizeChanged+=(_,_)=>{if(overview!=null)LayoutKpis();};refresh.Click+=async(_,_)=>{if(!loading)await LoadViewAsync(current.Key);};search.KeyDown+=async(_,e)=>{if(e.KeyCode==Keys.Return){e.SuppressKeyPress=true;await LoadViewAsync(current.Key);}};
  // F5 reloads the current view and Ctrl+F focuses the search box.
  KeyDown+=async(_,e)=>{if(e.KeyCode==Keys.F5){e.Handled=true;await LoadViewAsync(current.Key);}else if(e.Control&&e.KeyCode==Keys.F){search.Focus();e.Handled=true;}};
  // Double-clicking a row opens details only when the Details button is enabled, so it follows the
  // same selection and permission rules.
  add.Click+=async(_,_)=>await ActionAsync(()=>EditRecordAsync(false));edit.Click+=async(_,_)=>await ActionAsync(()=>EditRecordAsync(true));remove.Click+=async(_,_)=>await ActionAsync(DeleteAsync);details.Click+=async(_,_)=>await ActionAsync(DetailsAsync);special.Click+=async(_,_)=>await ActionAsync(SpecialAsync);statusFilter.SelectedIndexChanged+=(_,_)=>{if(!bindingFilter)ApplyStatusFilter();};export.Click+=async(_,_)=>await ActionAsync(ExportAsync);grid.CellDoubleClick+=async(_,e)=>{if(e.RowIndex>=0&&details.Enabled)await ActionAsync(DetailsAsync);};grid.SelectionChanged+=(_,_)=>UpdateButtons();
  // Logout calls views.Begin so in-flight loads are ignored, clears the token, and clears the
  // stored session only outside fixture mode, then reopens login. On first show, the form starts
  // with login when there is no token, otherwise with the dashboard.
  login.Click+=async(_,_)=>{if(!actionBusy){views.Begin();authenticated=false;api.Token="";if(!fixture)store.Clear();rows.Clear();grid.DataSource=null;company.Text="Oturum kapalı";kpis.Visible=false;NavigationVisibility();overview.Visible=false;await LoginAsync();}};Shown+=async(_,_)=>{if(string.IsNullOrEmpty(api.Token))await LoginAsync();else await LoadViewAsync("dashboard");};
  // Closing is refused while an action runs. Otherwise the closing flag makes pending
  // continuations skip UI updates before views is disposed.
  FormClosing+=(_,e)=>{if(actionBusy){e.Cancel=true;status.Text="Devam eden işlemin tamamlanmasını bekleyin.";return;}closing=true;views.Dispose();};
  // InitializeWorkflows runs first so this first UpdateButtons call also sets the report and stock
  // controls; UpdateWorkflowButtons does nothing while reportKind is null.
  InitializeWorkflows();UpdateButtons();
 }
 /// <summary>
 /// Maps a module key to its menu header. Any key not listed, other than dashboard, falls into the
 /// management group; for example "users" gives "YÖNETİM".
 /// </summary>
 static string Group(string key)=>key is "purchases" or "shipments" or "weighings" or "vehicles" ? "OPERASYON" : key is "contacts" or "products" or "warehouses" or "invoices" or "quotes" ? "TİCARİ İŞLEMLER" : key is "accounts" or "transactions" or "instruments" ? "FİNANS" : key=="dashboard" ? "" : "YÖNETİM";
 /// <summary>
 /// The dashboard button shows for any signed-in user. A group header shows only if at least one of
 /// its modules is permitted.
 /// </summary>
 void NavigationVisibility(){foreach(Module m in Catalog.Modules)nav[m.Key].Visible=authenticated&&(m.Key=="dashboard"||Can(m.Permission));foreach(var group in groups)group.Value.Visible=authenticated&&Catalog.Modules.Any(m=>Group(m.Key)==group.Key&&Can(m.Permission));}
 /// <summary>
 /// Owners and admins pass every permission check; other users need the exact permission string.
 /// </summary>
 bool Can(string permission)=>owner||admin||permissions.Contains(permission);
 /// <summary>
 /// If the dialog is not confirmed, the form stays signed out with a sign-in caption. On success it
 /// loads the dashboard, which bootstraps the user again.
 /// </summary>
 async Task LoginAsync(){if(closing)return;using LoginForm form=new(api,store,fixture);if(form.ShowDialog(this)!=DialogResult.OK){status.Text="Giriş yapmak için Oturum Aç düğmesini kullanın.";login.Text="Oturum Aç";UpdateButtons();return;}await LoadViewAsync("dashboard");}

 /// <summary>
 /// Loads one module into the shared grid. It resets the screen, fetches bootstrap, report or list
 /// data, and binds it. Any failure is caught below: a 401 signs the user out, an ApiException
 /// under 500 is shown as an operation error, anything else as a connection problem, and the
 /// message goes into the empty-state label. Cancellation is silently ignored.
 /// </summary>
 public async Task LoadViewAsync(string key,bool keepPage=false){
  // Only the pager passes keepPage; any other navigation returns to the first page.
  if(!keepPage)listOffset=0;
  // Pager buttons stay disabled until the finally block re-enables them from the new result.
  // Dashboard and reports have no pager.
  listHasMore=false;listPrevious.Enabled=listNext.Enabled=false;listPager.Visible=key!="dashboard"&&key!="reports";
  // An inverted range is rejected only when reports is already open; entering reports from another
  // view still loads.
  if(key=="reports"&&current.Key==key&&from.Value.Date>to.Value.Date){status.Text="Başlangıç tarihi bitiş tarihinden sonra olamaz.";return;}
  // The dates are captured before any await, so later picker changes do not alter this request.
  DateTime start=from.Value.Date,end=to.Value.Date;
  // A pending debounced report reload is stopped, since this load replaces it.
  if(reportTimer!=null)reportTimer.Stop();
  // The ticket identifies this load; after each await, IsCurrent(ticket) decides whether the
  // response may still touch the UI.
  int ticket=views.Begin();var cancellation=views.Token;
  // On the same view, the status filter items are kept, so BindGrid can restore the user's
  // selected status after a refresh or page change.
  bool sameView=current.Key==key;
  current=Catalog.Find(key);loading=true;rows.Clear();grid.DataSource=null;
  if(!sameView)
  {
   // bindingFilter is raised around Clear so the filter's change handler does not run on a
   // half-reset grid.
   bindingFilter=true;statusFilter.Items.Clear();bindingFilter=false;
  }
  // Old KPI cards are removed and disposed, and the dashboard zone collapses to zero height until
  // new cards are laid out.
  statusFilter.Visible=false;while(kpis.Controls.Count>0){Control kpi=kpis.Controls[0];kpis.Controls.Remove(kpi);kpi.Dispose();}kpis.Visible=false;overview.Visible=false;dashboardZone.Height=0;contactTypes.Visible=key=="contacts";foreach(ActionButton button in contactTypes.Controls){button.Primary=Convert.ToString(button.Tag)==contactType;button.Invalidate();}
  title.Text=key=="dashboard"?"İşletme Özeti":current.Title;breadcrumb.Text="ÇALIŞMA ALANI / "+(key=="dashboard"?"GENEL BAKIŞ":Group(key));
  listTitle.Text=key=="dashboard"?"Son sevkiyatlar":current.Title+" kayıtları";listNote.Text=key=="dashboard"?"En son 12 sevkiyat • Tonaj ve tutar özeti":"Ayrıntılarını görmek için bir kayıt seçin.";listCount.Text="";
  subtitle.Text=key=="approvals"?"Talebin eski ve yeni değerlerini inceleyin, kararınızı kaydedin.":key=="users"?"Firma personeli, hesap durumu ve yetkiler":key=="reports"?"Seçilen tarih aralığında tonaj, satış ve maliyet özeti":"Kayıtları arayın, seçin ve ayrıntılarını inceleyin.";
  // The placeholder is shown and UpdateButtons disables actions, since loading is now true.
  foreach(var item in nav)((NavigationButton)item.Value).Selected=item.Key==key;empty.Text="Veriler alınıyor…";empty.Visible=true;empty.BringToFront();progress.Visible=true;status.Text="Sunucuya bağlanılıyor…";UpdateButtons();
  try{
   // The bootstrap request runs for the dashboard and for any view while signed out, so identity
   // and permissions are refreshed before a protected list is requested.
   if(key=="dashboard"||!authenticated){
    Dictionary<string,object?>bootstrap=await api.SendAsync("v10_bootstrap",Json.Obj(),cancellation);
    if(!views.IsCurrent(ticket)||closing)
        return;
    object? data=Json.Get(bootstrap,"data"),user=Json.Get(data,"user");
    // The user counts as owner when their id equals their tenant_id.
    owner=Json.Id(user,"id")==Json.Id(user,"tenant_id");
    admin=Json.Text(user,"role")=="admin";
    permissions=new();
    // Permissions are stored as strings. If the payload has no enumerable list, the set stays
    // empty and only owner or admin rights apply.
    if(Json.Get(user,"permissions") is System.Collections.IEnumerable source)foreach(object? permission in source)permissions.Add(Convert.ToString(permission)!);
    company.Text=Json.Text(user,"company_name")+"\n"+Json.Text(user,"name");authenticated=true;login.Text="Oturumu Kapat";NavigationVisibility();
    // Quick actions are shown only when the user holds their module's edit permission.
    connection.Text=fixture?"●  Örnek veriler":"●  Canlı bağlantı";connection.ForeColor=Color.FromArgb(43,133,94);foreach(var item in quick)item.Value.Visible=Can(Catalog.Find(item.Key).EditPermission);
    if(key=="dashboard"){
     // Financial KPIs are added only with the matching permission. The card order also sets each
     // card's alternating colour.
     object? dashboard=Json.Get(data,"dashboard");AddKpi("Bugün sevkiyat",Json.Text(dashboard,"today_shipments"));AddKpi("Bugün tonaj",Format(dashboard,"today_ton")+" ton");AddKpi("Bu ay tonaj",Format(dashboard,"month_ton")+" ton");if(Can("shipments.financial"))AddKpi("Bugün satış · KDV hariç",Format(dashboard,"today_sales_ex_vat")+" ₺");
     if(Can("contacts.view"))AddKpi("Toplam alacak",Format(dashboard,"receivable")+" ₺");if(Can("accounts.view"))AddKpi("Kasa / Banka · TL",Format(dashboard,"cash")+" ₺");
     // Column specs are "key|Header" entries joined by ';'; a third "|n" part marks a numeric
     // column. Financial columns are appended only for users allowed to see them.
     rows=Json.Rows(Json.Get(data,"recent_shipments"));BindGrid("id|ID;shipment_date|Tarih;shipment_no|Sevkiyat;contact_name|Müşteri;product_name|Kömür;plate|Plaka;quantity_ton|Ton|n"+(Can("shipments.financial")?";sale_subtotal|Satış · KDV hariç ₺|n;grand_total|Toplam ₺|n;freight_amount|Nakliye ₺|n":""),rows);
     // The chart overview is shown only when the window is at least 780 pixels tall. The attention
     // caption switches to a pending-approval count when there is one and the user may view
     // approvals.
     kpis.Visible=true;LayoutKpis();shipmentChart.SetRows(rows);overview.Visible=ClientSize.Height>=780;int approvalCount=Json.Id(dashboard,"pending_approvals");attention.Text=Can("approvals.view")&&approvalCount>0?$"{approvalCount} düzeltme talebi bekliyor":"Hızlı işlemler";subtitle.Text="Güncel operasyon, sevkiyat ve finans görünümü";return;
    }
   }
   // The missing-permission case is raised as a 403 ApiException, so the catch block reports it as
   // an operation error rather than a connection problem.
   if(!Can(current.Permission))throw new ApiException(403,"Bu ekran için yetkiniz bulunmuyor.");
   if(key=="reports"){
    // The report request sends ISO dates only; RenderReport later picks the section matching the
    // selected report kind.
    Dictionary<string,object?>result=await api.SendAsync("v10_report",Json.Obj("from",start.ToString("yyyy-MM-dd"),"to",end.ToString("yyyy-MM-dd")),cancellation);
    if(!views.IsCurrent(ticket)||closing)return;reportData=Json.Get(result,"data");RenderReport();return;
   }
   // The search text is trimmed and contact_type is sent only for contacts. The offset selects the
   // 100-row page.
   Dictionary<string,object?>page=await api.SendAsync("v10_list",Json.Obj("module",key,"q",search.Text.Trim(),"offset",listOffset,"contact_type",key=="contacts"?contactType:""),cancellation);
   // A missing has_more flag counts as false, which leaves the next-page button disabled.
   if(!views.IsCurrent(ticket)||closing)return;rows=Json.Rows(Json.Get(page,"data"));listHasMore=Convert.ToBoolean(Json.Get(page,"has_more")??false);BindGrid(current.Columns,rows);
  }catch(OperationCanceledException){}catch(Exception ex){if(!views.IsCurrent(ticket)||closing)return;if(ex is ApiException response&&response.Status==401){authenticated=false;login.Text="Oturum Aç";NavigationVisibility();overview.Visible=false;}connection.Text=ex is ApiException result&&result.Status<500?"●  İşlem tamamlanamadı":"●  Bağlantıyı kontrol edin";connection.ForeColor=Color.FromArgb(159,106,44);empty.Text=ex.Message;empty.Visible=true;empty.BringToFront();status.Text="Yüklenemedi · Yenile ile tekrar deneyin.";}
  finally{
   // Only the current load may clear loading and restore the pager; a superseded load leaves that
   // to its successor.
   if(views.IsCurrent(ticket)&&!closing)
   {
    // The page number is derived from the offset, e.g. offset 200 with 37 rows reads "Sayfa 3 · 37
    // kayıt".
    loading=false;progress.Visible=false;listPrevious.Enabled=listOffset>0;listNext.Enabled=listHasMore;listPage.Text=$"Sayfa {listOffset/100+1} · {rows.Count} kayıt";UpdateButtons();}
   }
  }

 /// <summary>
 /// Formats a payload number with two decimals using the current culture's separators.
 /// </summary>
 static string Format(object? row,string key)=>Json.Number(row,key).ToString("N2");
 /// <summary>
 /// Sizes the KPI cards into a grid and stacks the chart overview beneath them, then sets the
 /// dashboard zone's height to fit.
 /// </summary>
 void LayoutKpis(){
  // Setting sizes here raises SizeChanged on dashboardZone, which calls back into this method; the
  // flag stops that recursion.
  if(arrangingDashboard)return;
  arrangingDashboard=true;
  try{
   int count=kpis.Controls.Count;
   if(count==0){dashboardZone.Height=0;return;}
   // Up to four cards sit in one row. With more cards there are 6 columns at a width of 1500 or
   // more, otherwise 3, so 6 cards at width 1200 give two rows of 3.
   int columns=count>4?(dashboardZone.ClientSize.Width>=1500?6:3):count;
   // Card width is the zone width minus 12-pixel gaps, split evenly, with a minimum of 140: at
   // 1200 and 3 columns, (1200-24)/3 = 392.
   int width=Math.Max(140,(dashboardZone.ClientSize.Width-12*(columns-1))/columns);
   // Cards are 86 tall in short windows, 96 when more than four cards wrap into 3 columns, and 110
   // otherwise.
   int height=ClientSize.Height<780?86:count>4&&columns==3?96:110;
   // The last card in each row gets no right margin, e.g. index 2 when there are 3 columns.
   for(int i=0;i<count;i++){var card=kpis.Controls[i];card.Width=width;card.Height=height;card.Margin=new(0,0,(i+1)%columns==0?0:12,12);}
   // The row count is a ceiling division: 5 cards in 3 columns make 2 rows, so 2*(96+12) = 216
   // pixels.
   int kpiHeight=((count+columns-1)/columns)*(height+12);
   kpis.SetBounds(0,0,dashboardZone.ClientSize.Width,kpiHeight);bool showOverview=current.Key=="dashboard"&&authenticated&&ClientSize.Height>=780;
   // The overview sits below the cards at a fixed height of 190 and counts toward the zone height
   // only when it is shown.
   overview.SetBounds(0,kpiHeight,dashboardZone.ClientSize.Width,190);overview.Visible=showOverview;dashboardZone.Height=kpiHeight+(showOverview?190:0);
  }finally{arrangingDashboard=false;}
 }
 /// <summary>
 /// The target module and detail line are chosen by case-sensitive substring tests in a fixed
 /// order, so earlier tests win. For example, "Bugün satış · KDV hariç" targets transactions, gets
 /// the caption "Bugün satış", and its date detail is replaced by "KDV hariç".
 /// </summary>
 void AddKpi(string label,string value){string target=label.Contains("sevkiyat")?"shipments":label.Contains("tonaj")||label.Contains("ton")?"weighings":label.Contains("Stok")?"products":label.Contains("Kasa")?"accounts":"transactions";string detail=label.Contains("Bugün")?DateTime.Today.ToString("dd MMMM"):label.Contains("Bu ay")?DateTime.Today.ToString("MMMM yyyy"):label.Contains("alacak")?"Cari hesap toplamı":label.Contains("Kasa")?"Aktif TL hesapları":"Seçilen dönem";string caption=label.Replace(" · KDV hariç","");if(label.Contains("KDV hariç"))detail="KDV hariç";kpis.Controls.Add(new MetricCard(caption,value,detail,target,kpis.Controls.Count%2==0?Color.FromArgb(164,116,31):Color.FromArgb(57,125,134)));}
 /// <summary>
 /// Binds rows to the grid through a DataTable built from the column spec. It then updates the
 /// empty-state text and status line and rebuilds the status filter from this page's values.
 /// </summary>
 void BindGrid(string specification,List<Dictionary<string,object?>>data){DataTable table=Table(specification,data);
  grid.DataSource=table;RecordView.Configure(grid,specification,false);
  empty.Visible=data.Count==0;empty.Text=current.Key=="approvals"?"Düzeltme talebi bulunmuyor.":"Bu görünümde kayıt bulunamadı.";if(empty.Visible)empty.BringToFront();else grid.BringToFront();status.Text=$"{data.Count} kayıt · {DateTime.Now:HH:mm:ss} güncellendi{(listHasMore?" · Sonraki sayfada devam ediyor":"")}";
  // Filter items are the distinct, non-empty, sorted "Durum" values of this page. The previous
  // choice is reselected if it still exists, otherwise the first entry ("all statuses") is.
  string selected=Convert.ToString(statusFilter.SelectedItem)!;bindingFilter=true;statusFilter.Items.Clear();statusFilter.Items.Add("Tüm durumlar");if(table.Columns.Contains("Durum"))foreach(string value in table.Rows.Cast<DataRow>().Select(r=>Convert.ToString(r["Durum"])!).Where(v=>v.Length>0).Distinct().OrderBy(v=>v))statusFilter.Items.Add(value);statusFilter.SelectedIndex=statusFilter.Items.Contains(selected)?statusFilter.Items.IndexOf(selected):0;bindingFilter=false;statusFilter.Visible=table.Columns.Contains("Durum");ApplyStatusFilter();
  // The selection is cleared so no row is acted on until the user picks one.
  connection.Text=fixture?"●  Örnek veriler":"●  Canlı bağlantı";connection.ForeColor=Color.FromArgb(43,133,94);grid.ClearSelection();UpdateButtons();}
 /// <summary>
 /// The filter relies on the "Durum" column header, not the server key. Single quotes are doubled
 /// for the DataView expression, so O'Neil becomes 'O''Neil'. listCount shows visible rows over
 /// total rows on this page.
 /// </summary>
 void ApplyStatusFilter(){if(grid.DataSource is not DataTable table)return;string value=Convert.ToString(statusFilter.SelectedItem)!;table.DefaultView.RowFilter=table.Columns.Contains("Durum")&&statusFilter.SelectedIndex>0?"[Durum] = '"+value.Replace("'","''")+"'":"";int visible=table.DefaultView.Count;listCount.Text=visible.ToString()+" / "+table.Rows.Count;empty.Visible=visible==0;if(statusFilter.SelectedIndex>0)empty.Text="Bu görünümde kayıt bulunamadı.";if(empty.Visible)empty.BringToFront();else grid.BringToFront();listNote.Text=current.Key=="dashboard"?"En son 12 sevkiyat • Tonaj ve tutar özeti":current.Key=="contacts"?visible+" kayıt • Tür ve arama tüm carilerde uygulanır. Her iki türdeki cariler müşteri ve tedarikçi listelerine dahildir.":visible+" kayıt gösteriliyor • Durum filtresi bu sayfaya uygulanır; arama tüm kayıtlardadır.";grid.ClearSelection();UpdateButtons();}
 /// <summary>
 /// Exports only what is currently shown, i.e. the current page with the status filter applied.
 /// </summary>
 async Task ExportAsync(){var snapshot=grid.DataSource as DataTable;if(snapshot==null)return;using SaveFileDialog dialog=new();dialog.Title="Görünen kayıtları Excel uyumlu CSV olarak kaydet";dialog.Filter="Excel uyumlu CSV (*.csv)|*.csv";dialog.DefaultExt="csv";dialog.AddExtension=true;dialog.FileName="JalvaRio-"+current.Key+"-"+DateTime.Today.ToString("yyyy-MM-dd")+".csv";
  // DefaultView.ToTable copies the filtered rows in view order before the file is written on a
  // worker thread.
  if(dialog.ShowDialog(this)!=DialogResult.OK)return;snapshot=snapshot.DefaultView.ToTable();await Task.Run(()=>TableExport.Write(dialog.FileName,snapshot));status.Text=snapshot.Rows.Count+" kayıt dışa aktarıldı · "+dialog.FileName;}

 /// <summary>
 /// Turns a column spec and server rows into a typed DataTable; empty spec segments are skipped.
 /// </summary>
 public static DataTable Table(string specification,List<Dictionary<string,object?>>data){var table=new DataTable();string[][]columns=specification.Split(';').Where(s=>s.Length>0).Select(s=>s.Split('|')).ToArray();foreach(string[]spec in columns){
   // A column becomes a DateTime column only if its spec has exactly two parts, its key has a date
   // format, and every row's value is blank or parses as a date.
   bool dateColumn=spec.Length==2&&RecordView.DateFormat(spec[0])!=""&&data.All(r=>string.IsNullOrWhiteSpace(Json.Text(r,spec[0]))||RecordView.TryDate(Json.Get(r,spec[0]),out _));
   // Any third spec part makes the column decimal, whatever the part says; all other columns are
   // strings.
   var column=table.Columns.Add(spec[1],spec.Length>2?typeof(decimal):dateColumn?typeof(DateTime):typeof(string));
   if(dateColumn)column.ExtendedProperties["DateFormat"]=RecordView.DateFormat(spec[0]);
  }
   // Values are filled by column index: unparsable dates become DBNull, numeric columns use
   // Json.Number, and text goes through Catalog.Display.
   foreach(Dictionary<string,object?>row in data){object?[]values=new object?[columns.Length];for(int i=0;i<columns.Length;i++)values[i]=table.Columns[i].DataType==typeof(DateTime)?(RecordView.TryDate(Json.Get(row,columns[i][0]),out DateTime date)?(object)date:DBNull.Value):columns[i].Length>2?(object)Json.Number(row,columns[i][0]):Catalog.Display(columns[i][0],Json.Get(row,columns[i][0]));table.Rows.Add(values);}return table;}
 /// <summary>
 /// Returns the raw server row for the first selected grid row, matched by its "ID" column. It
 /// returns null when nothing is selected, there is no ID column, or the cell is not an integer.
 /// </summary>
 Dictionary<string,object?>? Selected(){if(grid.SelectedRows.Count==0||!grid.Columns.Contains("ID"))return null;if(!int.TryParse(Convert.ToString(grid.SelectedRows[0].Cells["ID"].Value),out int id))return null;return rows.FirstOrDefault(r=>Json.Id(r,"id")==id);}

 /// <summary>
 /// Recomputes every toolbar control from the current module, the busy flags, the selected row and
 /// permissions. idle requires a signed-in user with no load or action running.
 /// </summary>
 void UpdateButtons(){bool idle=authenticated&&!loading&&!actionBusy;bool selected=Selected()!=null;string v=current.Key;
  // Removing a purchase is checked against invoices.manage rather than the module's edit
  // permission, and purchases and invoices use a cancel label.
  searchField.Visible=search.Visible=v!="dashboard"&&v!="reports";from.Visible=to.Visible=v=="reports";refresh.Enabled=!loading&&!actionBusy&&!string.IsNullOrEmpty(api.Token);add.Visible=current.EditPermission.Length>0&&Can(current.EditPermission);add.Enabled=idle;edit.Visible=current.Entity.Length>0||v is"quotes"or"users";edit.Enabled=idle&&selected&&Can(current.EditPermission);details.Visible=v is not"dashboard"and not"reports";details.Enabled=idle&&selected;remove.Visible=current.Entity.Length>0||new[]{"purchases","invoices","transactions","quotes"}.Contains(v);remove.Text=v is"purchases"or"invoices"?"İptal Et":"Sil / Arşivle";remove.Enabled=idle&&selected&&Can(v is"purchases"?"invoices.manage":current.EditPermission);
  // The special button's caption depends on the module; modules not listed hide it.
  Dictionary<string,string>extra=new(){{"contacts","Cari Ekstre"},{"products","Stok İşlemi"},{"warehouses","Stok Transferi"},{"accounts","Hesap Transferi"},{"purchases","Ödeme"},{"invoices","Tahsilat / Ödeme"},{"shipments","Düzeltme Talebi"},{"weighings","Düzeltme Talebi"},{"approvals","Karar Ver"}};special.Visible=extra.ContainsKey(v);special.Text=special.Visible?extra[v]:"İşlem";
  // Account and warehouse specials work without a selected row. Approval decisions additionally
  // require owner or admin. Export needs at least one visible row.
  bool needsSelection=v is not"accounts"and not"warehouses";string needed=v is"products"or"warehouses"?"stock.manage":v is"accounts"?"transactions.manage":v is"purchases"or"invoices"?"invoices.manage":v is"weighings"?"weighings.request_edit":v is"shipments"?"shipments.request_edit":current.Permission;special.Enabled=idle&&(!needsSelection||selected)&&Can(needed)&&(v!="approvals"||owner||admin);login.Enabled=!actionBusy;export.Enabled=idle&&grid.DataSource is DataTable&&((DataTable)grid.DataSource).DefaultView.Count>0;statusFilter.Enabled=idle;foreach(var item in quick)item.Value.Enabled=idle&&Can(Catalog.Find(item.Key).EditPermission);UpdateWorkflowButtons();}

 /// <summary>
 /// Runs one user action at a time. It is skipped while loading, while another action runs, or when
 /// signed out; actionBusy also blocks closing and logout meanwhile.
 /// </summary>
 async Task ActionAsync(Func<Task>action){
  if(actionBusy||loading||!authenticated)return;actionBusy=true;UpdateButtons();
  // Cancellation is silent, and other errors appear as a warning box unless the form is closing.
  // The busy flag is always released.
  try{await action();}catch(OperationCanceledException){}catch(Exception ex){if(!closing)MessageBox.Show(this,ex.Message,"Kömür ERP",MessageBoxButtons.OK,MessageBoxIcon.Warning);}finally{actionBusy=false;if(!closing)UpdateButtons();}
 }

 /// <summary>
 /// Fetches the form's option lists and adds a derived "suppliers" list: every contact whose type
 /// is not "customer", so supplier and both types are included.
 /// </summary>
 async Task<Dictionary<string,object?>>OptionsAsync(string form,int id=0)
 {
  Dictionary<string,object?>response=await api.SendAsync("v10_options",Json.Obj("form",form,"user_id",id),views.Token);
  Dictionary<string,object?>result=Json.Map(Json.Get(response,"data"));
  result["suppliers"]=Json.Rows(Json.Get(result,"contacts")).Where(c=>Json.Text(c,"type")!="customer").ToArray();
  return result;
 }

 /// <summary>
 /// Opens the create or edit form for the current module and reloads that module when the form is
 /// confirmed.
 /// </summary>
 async Task EditRecordAsync(bool editing)
 {
  Module module=current;Dictionary<string,object?>?existing=editing?Selected():null;if(editing&&existing==null)return;
  // Modules without an Entity are mapped to a form kind here; a key missing from the map throws,
  // and ActionAsync shows that as a warning.
  string kind=module.Entity.Length>0?module.Entity:new Dictionary<string,string>{{"purchases","purchase"},{"shipments","shipment"},{"weighings","weighing"},{"invoices","invoice"},{"quotes","quote"},{"users","user"},{"transactions","transaction"}}[module.Key];
  int id=editing?Json.Id(existing,"id"):0;
  // Plain card kinds need no option lists; the other kinds fetch them, with the record id when
  // editing.
  Dictionary<string,object?>response=new[]{"contact","product","warehouse","account"}.Contains(kind)?Json.Obj():await OptionsAsync(kind,id);
  // If the user switched views during the await, the form is abandoned.
  if(current!=module)return;
  // Editing works on a copy of the selected row. For quotes the stored detail is loaded instead: a
  // quote with exactly one item has that item's fields merged over the header, skipping the item
  // id so the quote id is kept, while any other item count throws.
  Dictionary<string,object?>?original=existing==null?Json.Obj():new(existing);if(kind=="quote"&&editing){var detail=await api.SendAsync("v10_quote_detail",Json.Obj("id",id),views.Token);Dictionary<string,object?>quote=Json.Map(Json.Get(detail,"data"));List<Dictionary<string,object?>>items=Json.Rows(Json.Get(quote,"items"));if(items.Count!=1)throw new InvalidOperationException("Birden fazla kalem içeren teklifleri web panelinden düzenleyin; mevcut kalemler korunur.");original=new(Json.Map(Json.Get(quote,"quote")));foreach(var item in items[0])if(item.Key!="id")original[item.Key]=item.Value;}
  // A user's current permissions are passed to the form as one comma-separated string.
  if(kind=="user"){object? values=Json.Get(response,"current_permissions");original["permissions"]=values is System.Collections.IEnumerable list?string.Join(",",list.Cast<object>().Select(Convert.ToString)):"";}
  List<Field>fields=Catalog.Fields(kind,response,editing);
  // The active flag is offered only when editing, except on user forms.
  if(!editing&&kind!="user")fields.RemoveAll(f=>f.Key=="active");
  // Users without shipments.financial never see the price, VAT, freight, payment or account
  // fields.
  if(kind=="shipment"&&!Can("shipments.financial"))fields.RemoveAll(f=>new[]{"sale_price_per_ton","vat_rate","carrier_contact_id","freight_calc","freight_rate","paid_amount","account_id"}.Contains(f.Key));
  // Generic entities share one save action; every other kind has its own create or save action.
  string action=module.Entity.Length>0?"v10_save":new Dictionary<string,string>{{"purchase","v10_purchase_create"},{"shipment","v10_shipment_create"},{"weighing","v10_weighing_create"},{"invoice","v10_invoice_create"},{"quote","v10_quote_save"},{"user","v10_user_save"},{"transaction","v10_transaction_create"}}[kind];
  string caption=(editing?"Düzenle · ":"Yeni · ")+module.Title;
  using EditForm form=new(caption,fields,original,async data=>await api.SendAsync(action,Json.Obj("entity",kind,"id",id,"data",data),System.Threading.CancellationToken.None,true),"Kaydet");
  // The save callback runs inside the dialog with CancellationToken.None, so a view change cannot
  // cancel a save in progress.
  if(form.ShowDialog(this)!=DialogResult.OK)return;
  // A confirmed save reloads the module the form was opened from, not whatever is current now.
  await LoadViewAsync(module.Key);
 }

 /// <summary>
 /// The confirmation defaults to No, so pressing Enter does not delete.
 /// </summary>
 async Task DeleteAsync(){Dictionary<string,object?>?selected=Selected();if(selected==null)return;Module module=current;int id=Json.Id(selected,"id");if(MessageBox.Show(this,$"{module.Title} · ID {id}\n\nBu kayıt için silme / iptal işlemi uygulansın mı? Kullanılan kartlar sunucu kurallarına göre korunur veya arşivlenir.","İşlemi doğrulayın",MessageBoxButtons.YesNo,MessageBoxIcon.Warning,MessageBoxDefaultButton.Button2)!=DialogResult.Yes)return;
  // Purchases and invoices are cancelled and quotes have their own delete action. Transactions
  // send an explicit entity name, and other modules send their Entity.
  string action=module.Key=="purchases"||module.Key=="invoices"?"v10_invoice_cancel":module.Key=="quotes"?"v10_quote_delete":"v10_delete";await api.SendAsync(action,Json.Obj("id",id,"entity",module.Key=="transactions"?"transaction":module.Entity),System.Threading.CancellationToken.None,true);await LoadViewAsync(module.Key);}

 /// <summary>
 /// Opens the detail view for the selected row. Products go to the stock form; other kinds are
 /// derived from the module key, with trailing 's' characters trimmed by default, e.g. "shipments"
 /// gives "shipment".
 /// </summary>
 async Task DetailsAsync(){
  if(Selected()is not {}selected)return;Module module=current;
  if(module.Key=="products"){await OpenStockAsync("count");return;}
  string kind=module.Key is"purchases"or"invoices"?"invoice":module.Key=="approvals"?"approval":module.Key=="audit"?"audit":module.Key=="users"?"user":module.Key=="transactions"?"transaction":module.Key=="quotes"?"quote":module.Key.TrimEnd('s');
  // Companies open as contact dossiers.
  if(module.Key=="warehouses")kind="warehouse";if(module.Key=="companies")kind="contact";
  using DossierForm dossier=new(api,kind,Json.Id(selected,"id"),"");dossier.ShowDialog(this);
 }

 /// <summary>
 /// Finds a field's display label: first from the module's column spec header, then from a fixed
 /// dictionary, otherwise the raw key itself.
 /// </summary>
 static string LabelFor(Module module,string key){string[]? column=module.Columns.Split(';').Select(c=>c.Split('|')).FirstOrDefault(c=>c[0]==key);if(column!=null)return column[1];
  Dictionary<string,string>labels=new(){{"gross_kg","Brüt kg"},{"tare_kg","Dara kg"},{"quantity_ton","Tonaj"},{"net_kg","Net kg"},{"notes","Not"},{"reason","Gerekçe"},{"address","Adres"},{"opening_balance","Açılış bakiyesi"},{"tax_office","Vergi dairesi"},{"sale_price_per_ton","Satış ₺ / ton"},{"freight_rate","Nakliye birim fiyatı"},{"freight_calc","Nakliye hesabı"}};return labels.ContainsKey(key)?labels[key]:key;}

 /// <summary>
 /// Shows rows in a modal grid. A plain field/value spec is shown in DetailForm instead.
 /// </summary>
 void ShowTable(string caption,string description,string columns,List<Dictionary<string,object?>>data){
  if(columns=="field|Alan;value|Değer"){using DetailForm detail=new(caption,description,data);detail.ShowDialog(this);return;}
  using Form dialog=new(){Icon=Brand.AppIcon,Text=caption,Width=1000,Height=640,MinimumSize=new Size(680,420),StartPosition=FormStartPosition.CenterParent,Font=this.Font,BackColor=Theme.Paper,Padding=new(20)};
  DataGridView table=Theme.Grid();table.DataSource=Table(columns,data);
  var note=new Label{Dock=DockStyle.Top,Height=65,Text=description,ForeColor=Theme.Muted,Padding=new(0,4,0,12)};
  var heading=new Label{Dock=DockStyle.Top,Height=52,Text=caption,ForeColor=Theme.Ink,Font=new("Segoe UI Semibold",22F,FontStyle.Bold),AutoEllipsis=true};
  Button close=Theme.Button("Kapat",false);close.Dock=DockStyle.Bottom;close.Click+=(_,_)=>dialog.Close();
  // The grid is added first, so it fills what the top labels and the bottom close button leave.
  // Escape closes the dialog through CancelButton.
  dialog.Controls.Add(table);dialog.Controls.Add(note);dialog.Controls.Add(heading);dialog.Controls.Add(close);dialog.CancelButton=close;dialog.ShowDialog(this);
 }

 /// <summary>
 /// Builds one change line per requested field, pairing the old snapshot value with the requested
 /// value, and shows them in a table.
 /// </summary>
 void ShowApproval(Dictionary<string,object?>row){Dictionary<string,object?>before=Json.Decode(Json.Text(row,"old_snapshot_json"));Dictionary<string,object?>payload=Json.Decode(Json.Text(row,"payload_json"));
  List<Dictionary<string,object?>>changes=payload.Select(p=>Json.Obj("field",LabelFor(current,p.Key),"old",Json.Text(before,p.Key),"new",Convert.ToString(p.Value))).ToList();
  ShowTable("Düzeltme Talebi · "+Json.Id(row,"id"),"Talep eden: "+Json.Text(row,"requester_name")+"   ·   Durum: "+Catalog.Display("status",Json.Get(row,"status"))+"\nGerekçe: "+Json.Text(row,"reason"),"field|Alan;old|Mevcut değer;new|İstenen değer",changes);}

 /// <summary>
 /// Task.FromResult only gives this modal call an awaitable shape.
 /// </summary>
 async Task StatementAsync(Dictionary<string,object?>row){using DossierForm dossier=new(api,"contact",Json.Id(row,"id"),"statement");dossier.ShowDialog(this);await Task.FromResult(0);}

 /// <summary>
 /// Runs the module-specific special action. It shows the right form and sends the submitted data
 /// to the matching server action, then reloads on success.
 /// </summary>
 async Task SpecialAsync(){Dictionary<string,object?>? selected=Selected();Module module=current;
  if(module.Key=="products"){await OpenStockAsync("count");return;}
  if(module.Key=="contacts"){await StatementAsync(selected!);return;}
  // Purchases, invoices and any other unlisted module fall through to the payment kind.
  string kind=module.Key=="approvals"?"review":module.Key=="products"||module.Key=="warehouses"?"stock":module.Key=="accounts"?"transfer":module.Key=="shipments"||module.Key=="weighings"?"correction":"payment";
  int id=Json.Id(selected,"id");
  // For approvals the change table is shown first; the decision form opens only if the request is
  // still pending.
  if(kind=="review"){ShowApproval(selected!);if(Json.Text(selected,"status")!="pending")return;}
  // Review and correction forms need no option lists. Payments and transfers use transaction
  // options, and stock operations use stock options.
  Dictionary<string,object?>options=kind is"review"or"correction"?Json.Obj():await OptionsAsync(kind=="payment"||kind=="transfer"?"transaction":"stock");
  if(current!=module)return;
  // Corrections start from the selected row's current values; other forms start empty.
  Dictionary<string,object?>original=kind=="correction"?new(selected!):Json.Obj();
  // Payments are prefilled with the row's remaining amount, and warehouse forms start in transfer
  // mode.
  if(module.Key=="products")original["product_id"]=id;if(module.Key=="warehouses")original["operation"]="transfer";if(kind=="payment")original["amount"]=Json.Get(selected,"remaining");
  // Weighing corrections omit quantity_ton.
  List<Field>fields=Catalog.Fields(kind,options,false);if(module.Key=="weighings")fields.RemoveAll(f=>f.Key=="quantity_ton");
  using EditForm form=new(special.Text+" · "+module.Title,fields,original,async data=>{
   // The action is chosen when the form is submitted, so a stock form's operation field decides
   // between transfer and adjustment.
   string action=kind=="review"?"v10_approval_review":kind=="payment"?"v10_invoice_payment":kind=="correction"?"v10_change_request":kind=="transfer"?"v10_account_transfer":Json.Text(data,"operation")=="transfer"?"v10_stock_transfer":"v10_stock_adjust";
   if(kind=="review"){data["id"]=id;await api.SendAsync(action,data,System.Threading.CancellationToken.None,true);return;}
   if(kind=="payment"){data["id"]=id;await api.SendAsync(action,data,System.Threading.CancellationToken.None,true);return;}
   // The reason is removed from the form data and sent separately; the remaining fields become the
   // correction payload.
   if(kind=="correction"){string reason=Json.Text(data,"reason");data.Remove("reason");await api.SendAsync(action,Json.Obj("entity",module.Key=="weighings"?"weighing":"shipment","id",id,"reason",reason,"payload",data),System.Threading.CancellationToken.None,true);return;}
   await api.SendAsync(action,Json.Obj("data",data),System.Threading.CancellationToken.None,true);
  },kind=="review"?"Kararı Kaydet":"Kaydet");if(form.ShowDialog(this)==DialogResult.OK)await LoadViewAsync(module.Key);
 }

 /// <summary>
 /// Creates the stock and report toolbar controls and wires the report period, date pickers and
 /// debounce timer.
 /// </summary>
 void InitializeWorkflows()
 {
  stockIn=Theme.Button("Giriş / Çıkış",false);stockTransfer=Theme.Button("Depo transferi",false);toolbar.Controls.Add(stockIn);toolbar.Controls.Add(stockTransfer);
  stockIn.Click+=async(_,_)=>await ActionAsync(()=>OpenStockAsync("in"));stockTransfer.Click+=async(_,_)=>await ActionAsync(()=>OpenStockAsync("transfer"));
  reportKind=new(){Name="reportKind",DropDownStyle=ComboBoxStyle.DropDownList,Width=180,Margin=new(0,7,8,0)};reportKind.Items.AddRange(new Choice[]{new("sales_products","Ürün bazında satış"),new("sales_months","Aylık satış"),new("shipments","Sevkiyat dökümü"),new("stock","Güncel stok değeri"),new("warehouses","Güncel depo bakiyeleri")});reportKind.SelectedIndex=0;
  reportPeriod=new(){Name="reportPeriod",DropDownStyle=ComboBoxStyle.DropDownList,Width=122,Margin=new(0,7,8,0)};reportPeriod.Items.AddRange(new[]{"Bu ay","Geçen ay","Bu yıl","Geçen yıl","Tüm dönemler","Özel aralık"});reportPeriod.SelectedIndex=0;
  fromBox=DateBox(from,"Başlangıç");toBox=DateBox(to,"Bitiş");toolbar.Controls.Add(reportKind);toolbar.Controls.Add(reportPeriod);toolbar.Controls.Add(fromBox);toolbar.Controls.Add(toBox);
  // The report controls are moved to the front of the toolbar's flow order.
  toolbar.Controls.SetChildIndex(reportKind,0);toolbar.Controls.SetChildIndex(reportPeriod,1);toolbar.Controls.SetChildIndex(fromBox,2);toolbar.Controls.SetChildIndex(toBox,3);
  // The timer acts as a single-shot 650 ms debounce. It reloads reports only if reports is still
  // open, no action runs, the form is not closing, and the range is valid.
  reportTimer=new(){Interval=650};reportTimer.Tick+=async(_,_)=>{reportTimer.Stop();if(current.Key!="reports"||actionBusy||closing||from.Value.Date>to.Value.Date)return;await LoadViewAsync("reports");};
  // Changing the report kind only re-renders the cached payload; no new request is sent.
  reportKind.SelectedIndexChanged+=(_,__)=>{if(current.Key=="reports"){RenderReport();UpdateWorkflowButtons();}};
  reportPeriod.SelectedIndexChanged+=(_,__)=>{
   // Index 5 is the custom range, which keeps whatever dates the user entered.
   if(settingPeriod||reportPeriod.SelectedIndex==5)return;
   settingPeriod=true;var today=DateTime.Today;var first=new DateTime(today.Year,today.Month,1);
   switch(reportPeriod.SelectedIndex){
    case 0:from.Value=first;to.Value=today;break;
    // Last month runs from the first of the previous month to the day before this month's first
    // day.
    case 1:from.Value=first.AddMonths(-1);to.Value=first.AddDays(-1);break;
    case 2:from.Value=new(today.Year,1,1);to.Value=today;break;
    case 3:from.Value=new(today.Year-1,1,1);to.Value=new(today.Year-1,12,31);break;
    // All periods starts at the first of January 2000.
    case 4:from.Value=new(2000,1,1);to.Value=today;break;
   }
   // Both pickers change while settingPeriod is raised, so their handlers do not switch to custom.
   // One range change follows.
   settingPeriod=false;ReportRangeChanged();
  };
  // A manual date edit selects the custom period without rerunning the preset logic, then
  // schedules a reload.
  from.ValueChanged+=(_,__)=>{if(!settingPeriod){settingPeriod=true;reportPeriod.SelectedIndex=5;settingPeriod=false;ReportRangeChanged();}};
  to.ValueChanged+=(_,__)=>{if(!settingPeriod){settingPeriod=true;reportPeriod.SelectedIndex=5;settingPeriod=false;ReportRangeChanged();}};
  // The timer is disposed with the form.
  FormClosed+=(_,__)=>reportTimer.Dispose();
 }
 /// <summary>
 /// Moves the picker into a captioned panel; assigning Parent takes it out of the toolbar it was
 /// first added to.
 /// </summary>
 static Panel DateBox(DateTimePicker picker,string caption){Panel panel=new(){Width=126,Height=56,Margin=new(0,0,8,0)};picker.Parent=panel;picker.Dock=DockStyle.Bottom;picker.Margin=Padding.Empty;panel.Controls.Add(new Label{Text=caption,Dock=DockStyle.Top,Height=21,Font=new("Segoe UI",8F),ForeColor=Theme.Muted});return panel;}
 /// <summary>
 /// Starts a new ticket so any in-flight report response is ignored. Since that load's finally
 /// block will then skip its cleanup, loading and progress are reset here. The debounce timer
 /// restarts only for a valid range.
 /// </summary>
 void ReportRangeChanged(){if(current.Key!="reports")return;reportData=null;reportTimer.Stop();views.Begin();loading=false;progress.Visible=false;status.Text=from.Value.Date>to.Value.Date?"Tarih aralığı geçersiz: başlangıç, bitişten sonra olamaz.":"Tarih aralığı değişti · rapor yenileniyor…";if(grid.DataSource==null){empty.Text=status.Text;empty.Visible=true;}UpdateButtons();if(from.Value.Date<=to.Value.Date)reportTimer.Start();}

 /// <summary>
 /// Shows, enables and relabels the report and stock workflow controls for the current module.
 /// </summary>
 void UpdateWorkflowButtons()
 {
  if(reportKind==null)return;bool isReport=current.Key=="reports",isStock=current.Key=="products";
  reportKind.Visible=reportPeriod.Visible=fromBox.Visible=toBox.Visible=isReport;
  // Stock and warehouse balance reports are current snapshots, so the date and period controls are
  // disabled for them.
  bool balanceReport=isReport&&(ReportKey().StartsWith("stock")||ReportKey()=="warehouses");
  fromBox.Enabled=toBox.Enabled=reportPeriod.Enabled=!balanceReport&&!actionBusy;reportKind.Enabled=!loading&&!actionBusy;
  stockIn.Visible=stockTransfer.Visible=isStock&&Can("stock.manage");stockIn.Enabled=stockTransfer.Enabled=authenticated&&!loading&&!actionBusy&&Selected()!=null;
  // Products get stock-specific captions; details also require stock view or manage rights. The
  // early return skips the default captions below.
  if(isStock){add.Text="Yeni ürün";edit.Text="Ürün kartını düzenle";details.Text="Stok / Hareketler";details.Enabled=details.Enabled&&(Can("stock.view")||Can("stock.manage"));special.Text="Stok düzenle";return;}
  add.Text="Yeni kayıt";edit.Text="Düzenle";details.Text="Detay";
 }
 /// <summary>
 /// Returns the server key of the chosen report kind.
 /// </summary>
 string ReportKey()=>(reportKind.SelectedItem as Choice)!.Value;

 /// <summary>
 /// Rebuilds the report KPIs, grid and captions from the cached payload for the selected report
 /// kind.
 /// </summary>
 void RenderReport()
 {
  if(reportData==null||current.Key!="reports")return;
  // Stock and warehouse reports use the stock summary; all other kinds use the period summary.
  string selected=ReportKey();bool stockReport=selected is"stock"or"warehouses";
  while(kpis.Controls.Count>0){Control card=kpis.Controls[0];kpis.Controls.Remove(card);card.Dispose();}
  object? summary=Json.Get(reportData,"summary"),stock=Json.Get(reportData,"stock_summary");
  if(stockReport){AddKpi("Stok tonajı",Format(stock,"ton_stock")+" ton");AddKpi("Stok maliyeti",Format(stock,"cost_value")+" ₺");AddKpi("Satış değeri",Format(stock,"potential_sales")+" ₺");AddKpi("Kritik ürün",Json.Text(stock,"critical_count"));}
  else{AddKpi("Sevkiyat tonajı",Format(summary,"ton")+" ton");AddKpi("Satış · KDV hariç",Format(summary,"sales_ex_vat")+" ₺");AddKpi("Kayıtlı maliyetli kâr",Format(summary,"profit_incl_freight")+" ₺");AddKpi("Maliyeti eksik sefer",Json.Text(summary,"unknown_cost_trips"));}
  // The stock report reuses the catalog's report columns; the others use fixed specs in the same
  // "key|Header|n" format.
  string specification=selected=="stock"?Catalog.Find("reports").Columns:selected=="warehouses"?"warehouse_name|Depo;product_name|Kömür;unit|Birim;qty|Mevcut stok|n":selected=="shipments"?"shipment_date|Tarih;shipment_no|Sevkiyat;contact_name|Müşteri;product_name|Kömür;plate|Plaka;quantity_ton|Ton|n;sale_subtotal|Satış ₺ · KDV hariç|n;freight_amount|Nakliye ₺|n;cost_state|Maliyet durumu;profit|Kâr · nakliye dahil":"name|"+(selected=="sales_months"?"Ay":"Kömür")+";trips|Sefer|n;ton|Ton|n;sales|Satış ₺ · KDV hariç|n;freight|Nakliye ₺|n;known_profit|Kayıtlı maliyetli kâr ₺|n;unknown_cost_trips|Maliyeti eksik sefer|n";
  // The grid rows come from the payload entry named after the report key.
  rows=Json.Rows(Json.Get(reportData,selected));BindGrid(specification,rows);kpis.Visible=true;LayoutKpis();listTitle.Text=reportKind.Text;string span=Catalog.Display("date",Json.Get(reportData,"from"))+" – "+Catalog.Display("date",Json.Get(reportData,"to"));listNote.Text=stockReport?"Güncel bakiye • Tarih filtresi uygulanmaz • Stok değeri ürün kartındaki güncel fiyatla hesaplanır.":span+" • Seçilen dönemdeki tüm kayıtlar • İptal edilen sevkiyatlar hariç.";
  // The warning subtitle appears only when profit_reliable is explicitly false.
  subtitle.Text=stockReport?"Ürün ve depo bazında güncel stok görünümü":Equals(Json.Get(summary,"profit_reliable"),false)?"Maliyeti eksik "+Json.Text(summary,"unknown_cost_trips")+" seferin kârı hesaplanmadı. Gösterilen kâr yalnız kayıtlı maliyetli seferleri kapsar.":"Seçilen dönemin satışları • Kâr KDV hariç, kayıtlı ürün maliyeti ve nakliye düşülerek hesaplanır.";
 }

 /// <summary>
 /// Opens the stock form for the selected product and reloads products only if the form reports a
 /// change.
 /// </summary>
 async Task OpenStockAsync(string operation){if(Selected()is not {}product)return;using StockForm form=new(api,Json.Id(product,"id"),Can("stock.manage"),operation);form.ShowDialog(this);if(form.Changed)await LoadViewAsync("products");}
}
