using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Windows.Forms;
using Xunit;

namespace eDeklaracje.Tests
{
    [Collection("Store")]
    public class DialogTests
    {
        private readonly StoreFixture _store;
        private readonly IEDeklaracje _library = new EDeklaracje();

        public DialogTests(StoreFixture store)
        {
            _store = store;
        }

        /// <summary>
        /// Runs the call; each dialog it opens is handed to answer, which must close it. Returns
        /// the titles of the dialogs that were opened.
        /// </summary>
        private static List<string> Answering(Action<Form> answer, Action call)
        {
            var opened = new List<string>();
            using (var timer = new Timer { Interval = 100 })
            {
                timer.Tick += (sender, e) =>
                {
                    // The forms are copied first, because closing one changes OpenForms during the
                    // loop.
                    foreach (Form form in Application.OpenForms.Cast<Form>().ToList())
                    {
                        // Every tick records each form still open, so answer must close the dialog
                        // within one tick or it is counted twice.
                        opened.Add(form.Text);
                        answer(form);
                    }
                };
                timer.Start();
                call();
            }
            return opened;
        }

        [Fact]
        public void SelectCertificateOffersValidCertificatesAndGivesTheChosenOne()
        {
            string thumbprint = null, name = null, details = null;
            int error = -2;
            bool success = false;
            List<X509Certificate2> offered = null;

            List<string> opened = Answering(form =>
            {
                // Single throws unless the dialog has exactly one ListBox. Its items are the
                // offered X509Certificate2 objects.
                ListBox list = form.Controls.OfType<ListBox>().Single();
                offered = list.Items.Cast<X509Certificate2>().ToList();
                list.SelectedItem = offered.First(cert => cert.Thumbprint == _store.Signer.Thumbprint);
                form.AcceptButton.PerformClick();
            }, () => success = _library.SelectCertificate(IntPtr.Zero, "Wybierz certyfikat", "Certyfikat do podpisu", out thumbprint, out name, out error, out details));

            Assert.True(success, details);
            Assert.Equal(new[] { "Wybierz certyfikat" }, opened);
            Assert.Equal(_store.Signer.Thumbprint, thumbprint);
            Assert.Equal("Jan Kowalski", name);
            // Expired certificates are left out of the list.
            Assert.DoesNotContain(offered, cert => cert.Thumbprint == _store.Expired.Thumbprint);

            // Cancelling gives E01 and no thumbprint.
            Answering(form => form.CancelButton.PerformClick(),
                () => success = _library.SelectCertificate(IntPtr.Zero, "Wybierz certyfikat", "", out thumbprint, out name, out error, out details));
            Assert.False(success);
            Assert.Equal((int)ErrorCode.E01NieWybranoCertyfikatu, error);
        }

        [Fact]
        public void ShowCertificateDetailsShowsADialogForAKnownCertificateOnly()
        {
            int error = -2;
            string details = null;
            bool success = false;
            string shown = null;

            List<string> opened = Answering(form =>
            {
                shown = form.Controls.OfType<TextBox>().Single().Text;
                form.Close();
            }, () => success = _library.ShowCertificateDetails(IntPtr.Zero, _store.Signer.Thumbprint, out error, out details));
            Assert.True(success, details);
            Assert.Single(opened);
            Assert.Contains(_store.Signer.Thumbprint, shown);

            opened = Answering(form => form.Close(),
                () => success = _library.ShowCertificateDetails(IntPtr.Zero, "00112233445566778899AABBCCDDEEFF00112233", out error, out details));
            Assert.False(success);
            Assert.Equal((int)ErrorCode.E02NieZnalezionoCertyfikatu, error);
            // An unknown thumbprint fails before any dialog opens.
            Assert.Empty(opened);
        }
    }
}
