// Stand-in for a third-party inspector plug-in: text and hex views of a session's bodies.
using System;
using System.Drawing;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using Fiddler;

[assembly: RequiredVersion("5.0.0.0")]

namespace SampleInspector
{
    /// <summary>
    /// A read-only-capable TextBox filling the inspector's tab.
    /// </summary>
    public abstract class TextViewInspector : Inspector2, IBaseInspector2
    {
        protected readonly TextBox view = new TextBox
        {
            Multiline = true,
            ScrollBars = ScrollBars.Both,
            WordWrap = false,
            Dock = DockStyle.Fill
        };

        public bool bReadOnly
        {
            get { return view.ReadOnly; }
            set { view.ReadOnly = value; }
        }

        public override void AddToTab(TabPage page)
        {
            page.Controls.Add(view);
        }

        public override void SetFontSize(float size)
        {
            view.Font = new Font(FontFamily.GenericMonospace, size);
        }

        public override void AssignSession(Session session)
        {
            view.Text = Render(session);
        }

        protected abstract string Render(Session session);

        public override int GetOrder()
        {
            return 0;
        }

        /// <summary>
        /// High for text and JSON content types.
        /// </summary>
        public override int ScoreForContentType(string contentType)
        {
            return contentType.StartsWith("text/", StringComparison.OrdinalIgnoreCase)
                || contentType.IndexOf("json", StringComparison.OrdinalIgnoreCase) >= 0 ? 80 : 10;
        }
    }

    public sealed class RequestTextInspector : TextViewInspector, IRequestInspector2
    {
        protected override string Render(Session session)
        {
            return session.oRequest.headers + "\r\n" + Encoding.UTF8.GetString(session.requestBodyBytes);
        }
    }

    public sealed class ResponseTextInspector : TextViewInspector, IResponseInspector2
    {
        protected override string Render(Session session)
        {
            HTTPResponseHeaders headers = session.oResponse.headers;
            byte[] body = session.responseBodyBytes;
            string transferEncoding = headers.AllValues("Transfer-Encoding");
            string contentEncoding = headers.AllValues("Content-Encoding");
            if (body.Length > 0 && (transferEncoding.Length > 0 || contentEncoding.Length > 0))
            {
                try
                {
                    body = Utilities.HttpBodyDecoder(transferEncoding, contentEncoding, body, true);
                }
                catch (Exception e)
                {
                    FiddlerApplication.Log.LogString("ResponseTextInspector shows the raw body: " + e.Message);
                }
            }

            return headers + "\r\n" + Encoding.UTF8.GetString(body);
        }
    }

    public sealed class ResponseHexInspector : TextViewInspector, IResponseInspector2
    {
        public override int GetOrder()
        {
            return 10;
        }

        public override int ScoreForContentType(string contentType)
        {
            return contentType.StartsWith("image/", StringComparison.OrdinalIgnoreCase)
                || string.Equals(contentType, "application/octet-stream", StringComparison.OrdinalIgnoreCase) ? 90 : 5;
        }

        protected override string Render(Session session)
        {
            byte[] body = session.responseBodyBytes;
            StringBuilder builder = new StringBuilder();
            for (int offset = 0; offset < body.Length; offset += 16)
            {
                builder.Append(offset.ToString("X8")).Append("  ")
                    .AppendLine(string.Join(" ", body.Skip(offset).Take(16).Select(b => b.ToString("X2"))));
            }

            return builder.ToString();
        }
    }
}
