// Stand-in for the desktop application's plug-in API: the inspector base types.
using System;
using System.Windows.Forms;

namespace Fiddler
{
    public abstract class Inspector2
    {
        public abstract void AddToTab(TabPage page);

        public abstract int GetOrder();

        public virtual int ScoreForContentType(string contentType)
        {
            return 0;
        }

        public virtual void SetFontSize(float size)
        {
        }

        public abstract void AssignSession(Session session);
    }

    public interface IBaseInspector2
    {
        bool bReadOnly { get; set; }
    }

    public interface IRequestInspector2 : IBaseInspector2
    {
    }

    public interface IResponseInspector2 : IBaseInspector2
    {
    }

    [AttributeUsage(AttributeTargets.Assembly)]
    public sealed class RequiredVersionAttribute : Attribute
    {
        public RequiredVersionAttribute(string requiredVersion)
        {
            RequiredVersion = requiredVersion;
        }

        public string RequiredVersion { get; }
    }
}
