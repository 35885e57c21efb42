/*
 * Shows a fixed-size sign-in dialog that either logs in or registers a new company account through
 * the same API client. Both paths store the returned token on the client, persist it through the
 * session store unless fixture mode is on, clear the password and close with OK. A shared
 * cancellation source ties pending requests to the form's lifetime.
 */
using System;
using System.Drawing;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Collections.Generic;

namespace JalvaRio {
 public sealed class LoginForm:Form {
  /// <summary>
  /// Cancelled and disposed when the form closes, so requests still awaiting a response end with
  /// OperationCanceledException instead of updating a closed form.
  /// </summary>
  readonly CancellationTokenSource lifetime=new CancellationTokenSource();
  /// <summary>
  /// When fixture is true, tokens are set on the client but never saved to the store.
  /// </summary>
  public LoginForm(ApiClient api,SessionStore store,bool fixture){
   Icon=Brand.AppIcon;
   Text="Kömür ERP · Giriş"; ClientSize=new Size(680,520);Font=new Font("Segoe UI",10);BackColor=Theme.Paper;
   StartPosition=FormStartPosition.CenterParent;FormBorderStyle=FormBorderStyle.FixedDialog;MaximizeBox=false;MinimizeBox=false;
   var left=new Panel{Dock=DockStyle.Left,Width=215,BackColor=Theme.Navy}; left.Paint+=(s,e)=>Brand.Draw(e.Graphics,new Rectangle(25,30,65,65));
   left.Controls.Add(new Label{Text="KÖMÜR\nERP",Font=new Font("Segoe UI Semibold",28,FontStyle.Bold),ForeColor=Color.White,Bounds=new Rectangle(26,110,180,106)});
   left.Controls.Add(new Label{Text="Operasyon, stok ve\nfinans yönetimi",Font=new Font("Segoe UI",11),ForeColor=Color.FromArgb(155,170,189),Bounds=new Rectangle(30,240,175,65)});
   left.Controls.Add(new Label{Text="WINDOWS 4.2.0",Font=new Font("Segoe UI",8),ForeColor=Color.FromArgb(155,170,189),Bounds=new Rectangle(30,413,175,20)});
   var title=new Label{Text="Hesabınıza giriş yapın",Font=new Font("Segoe UI Semibold",21,FontStyle.Bold),ForeColor=Theme.Ink,Bounds=new Rectangle(250,40,405,42)};
   var sub=new Label{Text="İşletmenizin güncel verileriyle çalışmaya devam edin.",Font=new Font("Segoe UI",9),ForeColor=Theme.Muted,Bounds=new Rectangle(253,90,390,40)};
   var emailLabel=new Label{Text="E-posta adresi",ForeColor=Theme.Ink,Bounds=new Rectangle(253,144,376,24)};
   var email=new TextBox{BorderStyle=BorderStyle.None,Dock=DockStyle.Fill,AccessibleName="E-posta",Font=Font};
   var emailSurface=new SurfacePanel{Bounds=new Rectangle(253,174,382,42),Padding=new Padding(12,10,12,8),Radius=8};emailSurface.Controls.Add(email);
   var passwordLabel=new Label{Text="Şifre",ForeColor=Theme.Ink,Bounds=new Rectangle(253,236,376,24)};
   var password=new TextBox{BorderStyle=BorderStyle.None,Dock=DockStyle.Fill,UseSystemPasswordChar=true,AccessibleName="Şifre",Font=Font};
   var passwordSurface=new SurfacePanel{Bounds=new Rectangle(253,266,382,42),Padding=new Padding(12,10,12,8),Radius=8};passwordSurface.Controls.Add(password);
   var submit=Theme.Button("Giriş Yap",true);submit.AutoSize=false;submit.Bounds=new Rectangle(253,335,382,44);
   var message=new Label{ForeColor=Color.Firebrick,Font=new Font("Segoe UI",9),Bounds=new Rectangle(253,391,382,58)};
   var register=new LinkLabel{Text="Hesabınız yok mu? Yeni firma hesabı oluşturun",Bounds=new Rectangle(253,456,382,32),LinkColor=Theme.Ink,AccessibleName="Hesap oluştur"};
   register.LinkClicked+=(s,e)=>{
    // Both actions are disabled while the registration dialog is open, so a login cannot start at
    // the same time; finally re-enables them only if this form still exists.
    submit.Enabled=register.Enabled=false;
    // A response without a token raises an exception whose message tells the user to continue from
    // the login screen.
    try{using(var d=new EditForm("Yeni firma hesabı",Registration.Fields(),Json.Obj(),async data=>{var response=await api.SendAsync("register",Registration.Payload(data),lifetime.Token);
     // A successful registration already set the token, so this dialog closes with OK without a
     // separate login.
     api.Token=Json.Text(response,"token"); if(string.IsNullOrEmpty(api.Token))throw new InvalidOperationException("Hesap açıldı ancak oturum alınamadı. Giriş ekranından devam edin."); if(!fixture)store.Save(api.Token);},"Hesabımı oluştur")){if(d.ShowDialog(this)==DialogResult.OK){password.Clear();DialogResult=DialogResult.OK;Close();}}}
    finally{if(!IsDisposed)submit.Enabled=register.Enabled=true;}
   };
   // Setting AcceptButton lets Enter in either text box trigger the login click.
   Controls.AddRange(new Control[]{left,title,sub,emailLabel,emailSurface,passwordLabel,passwordSurface,submit,message,register});AcceptButton=submit;
   submit.Click+=async(s,e)=>{submit.Enabled=register.Enabled=false;message.Text="Bağlanılıyor…";try{
    // The email is trimmed but the password is sent exactly as typed.
    var data=await api.SendAsync("login",Json.Obj("email",email.Text.Trim(),"password",password.Text),lifetime.Token);
    // The form may have closed during the await, so nothing is touched once it is disposed.
    if(IsDisposed)return;api.Token=Json.Text(data,"token");if(!fixture)store.Save(api.Token);password.Clear();DialogResult=DialogResult.OK;Close();
   }catch(OperationCanceledException){}catch(Exception ex){if(!IsDisposed)message.Text=ex.Message;}finally{if(!IsDisposed)submit.Enabled=register.Enabled=true;}};
   FormClosed+=(s,e)=>{lifetime.Cancel();lifetime.Dispose();};
  }}
}
