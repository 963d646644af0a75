using System.IO;
using System.Net.Mail;
using Xamarin.Forms;

[assembly: Dependency(typeof(EzConnectMobileForms.Droid.MailService))]
namespace EzConnectMobileForms.Droid
{
    /// <summary>
    /// Hands a log file to the outbox as a mail with the file attached: an .eml in the outbox
    /// folder beside the documents folder.
    /// </summary>
    public class MailService : IMailService
    {
        public static string Outbox => Path.Combine(Path.GetDirectoryName(SaveAndLoad.Folder(true)), "Outbox");

        public bool SendEmail(string filename)
        {
            string path = Path.Combine(SaveAndLoad.Folder(true), filename);
            if (!File.Exists(path))
            {
                return false;
            }
            Directory.CreateDirectory(Outbox);
            using (var message = new MailMessage("ezconnect@localhost", "ezconnect@localhost", "EzConnect log " + filename, "The panel's event log is attached."))
            using (var client = new SmtpClient { DeliveryMethod = SmtpDeliveryMethod.SpecifiedPickupDirectory, PickupDirectoryLocation = Outbox })
            {
                message.Attachments.Add(new Attachment(path));
                client.Send(message);
            }
            return true;
        }
    }
}
