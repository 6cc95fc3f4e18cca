using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;
using static Calls;
using static Host;

[Collection("stand-ins")]
public unsafe class MailTests
{
    private const string Server = "127.0.0.1";
    /// <summary>
    /// Tests that send more than one message add a suffix such as " 1" so each one can be found on
    /// its own.
    /// </summary>
    private readonly string subject = "Test " + Guid.NewGuid().ToString("N");
    private readonly string folder = Folder();

    /// <summary>The stored message whose subject is this test's with suffix.</summary>
    private string Delivered(string suffix = "")
    {
        // Tries 100 times, 50 ms apart, about five seconds in all, since the message may not be
        // stored yet when the call returns.
        for (int i = 0; i < 100; i++)
        {
            foreach (string file in Directory.GetFiles("/tmp/qualabex-mail/new"))
            {
                string text = File.ReadAllText(file);
                // The newline ends the subject, so searching with suffix "" cannot match a subject
                // that ends in " 1".
                if (text.Contains("Subject: " + subject + suffix + "\n"))
                    return text.Replace("\r\n", "\n");
            }
            Thread.Sleep(50);
        }
        throw new FileNotFoundException("no message " + subject + suffix);
    }

    [Fact]
    public void SendMailSendsAPlainMessageInEachForm()
    {
        // The five numbers after the password start with the port. Here the other four are 0, and
        // the To field takes a comma-separated list.
        Assert.Equal(0, Call("SendMail", Server, "user", "pw", 2525, 0, 0, 0, 0, "", "from@example.com", "to@example.com, two@example.com", "", subject + " 1", "", "", "plain body", "", "", ""));
        string message = Delivered(" 1");
        Assert.Contains("From: from@example.com\n", message);
        Assert.Contains("X-RcptTo: to@example.com, two@example.com\n", message);
        Assert.Contains("\n\nplain body", message);
        // The fifth number is 0 here, so there is no read-receipt header. The HTML test sets it to
        // 1 and expects one.
        Assert.DoesNotContain("Disposition-Notification-To", message);

        string[] s = { Server, "user", "pw", "", "from@example.com", " to@example.com ", "", subject + " 2", "", "", "second body", "", "", "" };
        Assert.Equal(0, Module1.SendMail(In(s[0]), Len(s[0]), In(s[1]), Len(s[1]), In(s[2]), Len(s[2]), 2525, 0, 0, 0, In(s[3]), Len(s[3]), In(s[4]), Len(s[4]), In(s[5]), Len(s[5]),
            In(s[6]), Len(s[6]), In(s[7]), Len(s[7]), In(s[8]), Len(s[8]), In(s[9]), Len(s[9]), In(s[10]), Len(s[10]), In(s[11]), Len(s[11]), In(s[12]), Len(s[12]), In(s[13]), Len(s[13])));
        Assert.Contains("\n\nsecond body", Delivered(" 2"));

        // The bare-string form also drops the last two strings.
        Assert.Equal(0, Module1.SendMail(In(Server), In("user"), In("pw"), 2525, 0, 0, 0, In(""), In("from@example.com"), In("to@example.com"), In(""), In(subject + " 3"), In(""), In(""), In("third body"), In("")));
        Assert.Contains("\n\nthird body", Delivered(" 3"));
    }

    [Fact]
    public void SendMailSendsHtmlWithImagesAttachmentsAndCopies()
    {
        string image = Path.Combine(folder, "logo.png");
        using (Bitmap bitmap = new Bitmap(4, 4))
            bitmap.Save(image, ImageFormat.Png);
        string first = Path.Combine(folder, "a.txt"), second = Path.Combine(folder, "b.txt");
        File.WriteAllText(first, "first attachment");
        File.WriteAllText(second, "second attachment");
        // The first image file is referred to in the HTML as cid:imageId1, the attachment paths
        // are joined by ';', and the last two strings are Cc and Bcc.
        Assert.Equal(0, Call("SendMail", Server, "user", "pw", 2525, 0, 0, 0, 1, "utf-8", "from@example.com", "to@example.com", "reply@example.com", subject,
            "<p>Hello <img src=\"cid:imageId1\"></p>", image, "text version", first + ";" + second, "cc1@example.com, cc2@example.com", "bcc@example.com"));
        string message = Delivered();
        Assert.Contains("Reply-To: reply@example.com\n", message);
        Assert.Contains("Cc: cc1@example.com, cc2@example.com\n", message);
        // Bcc recipients receive the message but never appear in its headers.
        Assert.DoesNotContain("Bcc:", message);
        Assert.Contains("X-RcptTo: to@example.com, cc1@example.com, cc2@example.com, bcc@example.com\n", message);
        Assert.Contains("Disposition-Notification-To: from@example.com\n", message);
        Assert.Contains("content-type: text/html; charset=utf-8", message);
        // The HTML part is quoted-printable, which writes '=' as =3D.
        Assert.Contains("<p>Hello <img src=3D\"cid:imageId1\"></p>", message);
        Assert.Contains("content-type: image/png", message);
        Assert.Contains("content-ID: <imageId1>", message);
        Assert.Contains("content-type: text/plain\n", message);
        Assert.Contains("text version", message);
        Assert.Contains("filename=a.txt", message);
        Assert.Contains("filename=b.txt", message);
        // Attachments are Base64 encoded, so the second file's content is searched for in that
        // form.
        Assert.Contains(Convert.ToBase64String(File.ReadAllBytes(second)), message);
    }

    [Fact]
    public void SendSMSMailsTheCarriersAddressInEachForm()
    {
        Assert.Equal(0, Call("SendSMS", Server, "u", "p", 2525, 0, 0, 0, "from@example.com", "5551234", "{number}@sms.example.com", subject + " 1", "sms text"));
        string message = Delivered(" 1");
        Assert.Contains("X-RcptTo: 5551234@sms.example.com\n", message);
        Assert.Contains("\n\nsms text", message);

        string[] s = { Server, "u", "p", "from@example.com", "5551234", "@txt.example.com", subject + " 2", "second" };
        // A template that starts with '@' is appended to the number.
        Assert.Equal(0, Module1.SendSMS(In(s[0]), Len(s[0]), In(s[1]), Len(s[1]), In(s[2]), Len(s[2]), 2525, 0, 0, In(s[3]), Len(s[3]), In(s[4]), Len(s[4]), In(s[5]), Len(s[5]), In(s[6]), Len(s[6]), In(s[7]), Len(s[7])));
        Assert.Contains("X-RcptTo: 5551234@txt.example.com\n", Delivered(" 2"));

        // A bare domain gets an '@' inserted between number and domain.
        Assert.Equal(0, Module1.SendSMS(In(Server), In("u"), In("p"), 2525, 0, 0, In("from@example.com"), In("5551234"), In("vtext.example.com"), In(subject + " 3"), In("third")));
        Assert.Contains("X-RcptTo: 5551234@vtext.example.com\n", Delivered(" 3"));
    }

    [Fact]
    public void MailErrorsAreReturnedInTheErrorBuffer()
    {
        // The return codes are 2 for a bad address, 1 when nothing listens on the port, and 99
        // when the sender or server name is missing. In each case the text goes to errorMessage.
        Assert.Equal(2, Call("SendMail", Server, "", "", 2525, 0, 0, 0, 0, "", "from@example.com", "not an address", "", subject, "", "", "body", "", "", ""));
        Assert.Equal("not an address is an invalid email address format for toAddress.", Output("errorMessage"));
        // With the template "{number}" the address is the number itself, and the space in "555
        // 1234" makes it invalid.
        Assert.Equal(2, Call("SendSMS", Server, "", "", 2525, 0, 0, 0, "from@example.com", "555 1234", "{number}", subject, "text"));
        Assert.Equal("555 1234 is an invalid email address format for toAddress.", Output("errorMessage"));
        Assert.Equal(1, Call("SendMail", Server, "", "", 1, 0, 0, 0, 0, "", "from@example.com", "to@example.com", "", subject, "", "", "body", "", "", ""));
        Assert.StartsWith("Message could not be sent.", Output("errorMessage"));
        Assert.Equal(99, Call("SendMail", Server, "", "", 2525, 0, 0, 0, 0, "", "", "to@example.com", "", subject, "", "", "body", "", "", ""));
        Assert.Contains("fromAddress", Output("errorMessage"));
        Assert.Equal(99, Call("SendMail", "", "", "", 2525, 0, 0, 0, 0, "", "from@example.com", "to@example.com", "", subject, "", "", "body", "", "", ""));
        Assert.Contains("SMTPServerHost", Output("errorMessage"));
        // None of the refused messages may have been delivered.
        Assert.DoesNotContain(Directory.GetFiles("/tmp/qualabex-mail/new"), f => File.ReadAllText(f).Contains(subject));
    }
}
