/*
 * Keeps settings in an XML file whose root is a settings element with one child element per key.
 * Every read loads the file again. Every set loads it, changes or adds the key's element, and
 * saves the whole document back, making the folder first when needed. Nothing is cached between
 * calls, and a missing file or one that isn't XML reads as an empty settings element.
 */
using System;
using System.Collections.Generic;
using System.Xml.Linq;

namespace CALTADEX.CALVORIX
{
    public class Def
    {
        public Def(string file)
        {
            this.file = file;
        }

        public string file { get; private set; }

        public void writeUserSettings(XElement xml)
        {
            var dir = System.IO.Path.GetDirectoryName(file);
            if (!System.IO.Directory.Exists(dir))
            {
                System.IO.Directory.CreateDirectory(dir);
            }

            xml.Save(file);

            // File ACLs exist on Windows only; elsewhere the file keeps the permissions it was made with.
            if (OperatingSystem.IsWindows())
            {
                var sec = System.IO.FileSystemAclExtensions.GetAccessControl(new System.IO.FileInfo(file));
                // Once the file exists, its ACL gains an allow rule giving the world SID full
                // control.
                sec.AddAccessRule(new System.Security.AccessControl.FileSystemAccessRule(new System.Security.Principal.SecurityIdentifier(System.Security.Principal.WellKnownSidType.WorldSid, null), System.Security.AccessControl.FileSystemRights.FullControl, System.Security.AccessControl.AccessControlType.Allow));
                System.IO.FileSystemAclExtensions.SetAccessControl(new System.IO.FileInfo(file), sec);
            }
        }

        public void writeUserSettings(Func<XElement, XElement> f)
        {
            // The callback gets the current settings and returns the document to save, which may
            // be the same element changed.
            writeUserSettings(f(userSettings()));
        }

        XElement userSettings()
        {
            try
            {
                return System.IO.File.Exists(file)
                   ? XElement.Load(file)
                   : new XElement("settings");
            }
            catch (System.Xml.XmlException)
            {
                // Only a file that isn't XML reads as no settings; one that can't be read fails, so
                // set() never saves empty settings over it.
                return new XElement("settings");
            }
        }

        public T userSettings<T>(Func<XElement, T> f)
        {
            return f(userSettings());
        }

        public string get(string key)
        {
            return userSettings((xml) =>
            {
                // A key with no element gives null; when an element name repeats, only the first
                // counts.
                return xml.Element(key)?.Value;
            });
        }

        public XElement getElement(string key)
        {
            return userSettings((xml) =>
            {
                return xml.Element(key);
            });
        }

        public void set(string key, string value)
        {
            var settings = userSettings();
            var el = settings.Element(key);
            if (el == null)
            {
                el = new XElement(key);
                settings.Add(el);
            }
            // Setting Value replaces any child elements of the key with this text.
            el.Value = value;
            writeUserSettings(settings);
        }

        public void set(string key, IEnumerable<XElement> values)
        {
            var settings = userSettings();
            var el = settings.Element(key);
            if (el == null)
            {
                el = new XElement(key);
                settings.Add(el);
            }
            // RemoveAll drops the element's old children and attributes before the new values go
            // in.
            el.RemoveAll();
            foreach (var val in values)
            {
                el.Add(val);
            }
            writeUserSettings(settings);
        }
    }
}
