// Stand-in for glib.Email.MimeReader and RxMailMessage, a MIME reader the project took from outside
// and that no registry serves: the file is parsed with MimeKit.
using System.IO;
using System.Net.Mail;
using MimeKit;

namespace glib.Email
{
    public class RxMailMessage : MailMessage
    {
    }

    public class MimeReader
    {
        // Reads the MIME file at path: the name and content of each attached part into Attachments,
        // its text/plain and text/html parts into AlternateViews.
        public RxMailMessage GetEmail(string path)
        {
            MimeMessage message = MimeMessage.Load(path);
            RxMailMessage mail = new RxMailMessage();
            mail.Subject = message.Subject;
            foreach (MimeEntity entity in message.BodyParts)
            {
                MimePart part = entity as MimePart;
                if (part == null)
                    continue;
                MemoryStream content = new MemoryStream();
                part.Content.DecodeTo(content);
                content.Position = 0;
                if (part.IsAttachment)
                    mail.Attachments.Add(new Attachment(content, part.FileName ?? "attachment"));
                else if (part is TextPart && (part.ContentType.IsMimeType("text", "plain") || part.ContentType.IsMimeType("text", "html")))
                    mail.AlternateViews.Add(new AlternateView(content, part.ContentType.MimeType));
            }
            return mail;
        }
    }
}
