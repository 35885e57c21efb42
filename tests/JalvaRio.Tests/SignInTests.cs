/*
 * Sign-up and sign-in tests that drive a real MainForm against an in-process server. Ui.Run polls
 * each step until it returns true, so every lambda is both an action and the condition to wait
 * for. One test passes the sign-up dialog's password-mismatch error. The other checks that sign-in
 * saves the token, sign-out clears it, and a wrong password shows the server's message.
 */
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace JalvaRio.Tests
{
    public class SignInTests
    {
        /// <summary>
        /// Reads MainForm's private company label and authenticated flag by reflection; the step
        /// keeps polling until both match.
        /// </summary>
        static bool SignedIn(MainForm main, string who) { return Ui.Get<Label>(main, "company").Text == who && Ui.Get<bool>(main, "authenticated"); }

        [Fact]
        public void SignUpShowsTheValidationErrorThenOpensTheDashboard()
        {
            using var s = new Stand(); MainForm main = null; Form signUp = null;
            // A step that looks for a form returns false until that form is open, so the run waits
            // for it. The first submit sends a confirmation one character longer than the
            // password, which triggers the mismatch error.
            Ui.Run(() => main = new MainForm(s.Api, new SessionStore(), true),
                () => Ui.Open<LoginForm>() is { } login && Ui.Click(login, "Hesabınız yok mu? Yeni firma hesabı oluşturun"),
                () => (signUp = Ui.Dialog("Yeni firma hesabı")) != null && Ui.Fill(signUp, "name", "Ayşe Kaya", "company_name", "Kaya Kömür", "email", "ayse@kaya.test", "password", "gizli1234", "password_confirmation", "gizli12345") && Ui.Click(signUp, "Hesabımı oluştur"),
                () => Ui.Texts(signUp).Contains("Şifreler birbiriyle aynı değil."),
                () => Ui.Fill(signUp, "password_confirmation", "gizli1234") && Ui.Click(signUp, "Hesabımı oluştur"),
                () => SignedIn(main, "Kaya Kömür\nAyşe Kaya"),
                () => Ui.Get<System.Collections.Generic.Dictionary<string, Button>>(main, "nav").Values.All(b => b.Visible));
        }

        [Fact]
        public void SignOutThenAWrongPasswordShowsTheServersErrorAndTheSessionIsKeptAndCleared()
        {
            // Company registers the account and signs the client in. Blanking the token afterwards
            // keeps the account on the server but makes the form start signed out.
            using var s = new Stand(); s.Company(); s.Api.Token = "";
            // Clearing the store first means the later Load comparisons start from an empty
            // session.
            var store = new SessionStore(); store.Clear(); MainForm main = null; LoginForm login = null;
            Ui.Run(() => main = new MainForm(s.Api, store, false),
                () => (login = Ui.Open<LoginForm>()) != null && Ui.Fill(login, "E-posta", "ayse@kaya.test", "Şifre", "gizli1234") && Ui.Click(login, "Giriş Yap"),
                () => Ui.Get<Label>(main, "company").Text == "Kaya Kömür\nAyşe Kaya" && s.Api.Token.Length > 0 && store.Load() == s.Api.Token,
                () => Ui.Click(main, "Oturumu Kapat"),
                () => (login = Ui.Open<LoginForm>()) != null && store.Load() == "" && Ui.Fill(login, "E-posta", "ayse@kaya.test", "Şifre", "yanlış-şifre") && Ui.Click(login, "Giriş Yap"),
                () => Ui.Texts(login).Contains("E-posta adresi veya şifre hatalı.") && Ui.Fill(login, "Şifre", "gizli1234") && Ui.Click(login, "Giriş Yap"),
                () => SignedIn(main, "Kaya Kömür\nAyşe Kaya"));
        }
    }
}
