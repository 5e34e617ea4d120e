// Stand-in for the outside NetDevelop.Mail: sends one message through System.Net.Mail.SmtpClient.
// Mono's SmtpClient ignores <mailSettings>, so when appSetting "mailPickupDirectory" names a
// directory the message is written there (the folder is made if missing) (pickup-directory delivery) instead of sent to EmailServer.
using System.Configuration;
using System.IO;
using System.Net.Mail;

namespace NetDevelop
{
	public class Mail
	{
		public string EmailFrom;
		public string EmailTo;
		public string EmailSubjet;
		public string EmailBody;
		public string EmailServer;

		public void EmailSend(bool isHtml)
		{
			using (MailMessage message = new MailMessage(EmailFrom, EmailTo, EmailSubjet, EmailBody))
			using (SmtpClient client = new SmtpClient())
			{
				message.IsBodyHtml = isHtml;
				string pickup = ConfigurationManager.AppSettings["mailPickupDirectory"];
				if (!string.IsNullOrEmpty(pickup))
				{
					Directory.CreateDirectory(pickup);
					client.DeliveryMethod = SmtpDeliveryMethod.SpecifiedPickupDirectory;
					client.PickupDirectoryLocation = pickup;
				}
				else
					client.Host = EmailServer;
				client.Send(message);
			}
		}
	}
}
