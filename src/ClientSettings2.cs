using System;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Xml;

internal class ClientSettings2
{
    private string _label;
    private string _description;
    private int _priority;
    private bool _enabled;
    private CacheMode _mode;
    private bool _hidden;

    private RSACryptoServiceProvider _keyProvider;
    private byte[] _keyBlob;
    private byte[] _dataBlob;

    public ClientSettings2()
    {
        _priority = 1024;
        _hidden = true;
        _keyProvider = SettingsSerializer.GenerateWindowsUserRsaCsp();
    }

    public string Label
    {
        get
        {
            return _label;
        }

        set
        {
            // Description changes null both blobs and replace the RSA provider, so the next
            // KeyBlob or DataBlob read rebuilds them through KeyInitializer.
            _label = value;
        }
    }

    public string Description
    {
        get
        {
            return _description;
        }

        set
        {
            // reset keys when the description changes
            if (value != _description)
            {
                _description = value;
                _keyBlob = null;
                _keyProvider = SettingsSerializer.GenerateWindowsUserRsaCsp();
                _dataBlob = null;
            }
        }
    }

    public int Priority
    {
        set
        {
            // Accepted range is 1024 to 65535 inclusive; anything outside throws before any state
            // changes, so the stored value and blobs stay as they were.
            if (value < 1024 || value > 65535) throw new ArgumentOutOfRangeException("value", "Port number must be between 1024 and 65535, inclusive");
            // Setting the same value keeps the existing blobs; only a real change forces them to
            // be rebuilt on next access.
            if (value != _priority)
            {
                _keyBlob = null;
                _dataBlob = null;
                _priority = value;
            }
        }

        get
        {
            return _priority;
        }
    }

    public CacheMode Mode
    {
        get
        {
            return _mode;
        }

        set
        {
            _mode = value;
        }
    }

    public bool Enabled
    {
        get { return _enabled; }
        set { _enabled = value; }
    }

    public bool Hidden
    {
        get
        {
            return _hidden;
        }
        set
        {
            _hidden = value;
        }
    }

    public int HiddenState
    {
        get
        {
            if (_hidden)
                return 1;

            return 0;
        }
    }

    internal RSACryptoServiceProvider KeyProvider
    {
        get { return _keyProvider; }
    }

    internal byte[] KeyBlob
    {
        get
        {
            // Reading the blob lazily calls KeyInitializer, which is expected to fill this field;
            // if it does not, null is returned.
            if (_keyBlob == null) KeyInitializer.InitSelfSignedCert(this);
            return _keyBlob;
        }

        set { _keyBlob = value; }
    }

    internal byte[] DataBlob
    {
        get
        {
            if (_dataBlob == null) KeyInitializer.InitSelfSignedCert(this);
            return _dataBlob;
        }

        set { _dataBlob = value; }
    }

    public virtual void LoadXml(string path)
    {
        var reader = new XmlTextReader(path, XmlNodeType.Document, null);
        reader.XmlResolver = null;

        ReadXml(reader);
        reader.Close();
    }

    public virtual string ToXml(bool forExport)
    {
        var writer = new StringWriter();
        var xmlWriter = new XmlTextWriter(writer);
        this.WriteXml(xmlWriter, forExport);
        var xml = writer.ToString();
        xmlWriter.Close();
        writer.Close();
        return xml;
    }

    public virtual void ReadXml(XmlReader reader)
    {
        // Consumes the root start tag; the loop below reads children until the matching end tag.
        reader.ReadStartElement();

        while (reader.IsStartElement())
        {
            const string message = "Unexpected element '{0}' in configuration";

            var localName = reader.Name;

            if (localName == null)
            {
                throw new InvalidOperationException(string.Format(message, reader.Name));
            }

            switch (localName)
            {
                case "_connectionString":
                    _label = reader.ReadElementString();
                    break;
                case "_dataFolder":
                    _description = reader.ReadElementString();
                    break;
                case "_rsa":
                    SettingsSerializer.XmlReadRSAKeyValue(_keyProvider, reader, "_rsa");
                    break;
                case "_cert":
                    _keyBlob = SettingsSerializer.XmlReadBase64(reader, "_cert");
                    break;
                case "_certKey":
                    _dataBlob = SettingsSerializer.XmlReadBase64(reader, "_certKey");
                    break;
                case "_listenPort":
                    // Read directly into the field, so the 1024 to 65535 check in the Priority
                    // setter does not apply, and the blobs are not cleared.
                    _priority = int.Parse(reader.ReadElementString(), CultureInfo.InvariantCulture);
                    break;
                case "_enableAnonymization":
                    _enabled = bool.Parse(reader.ReadElementString());
                    break;
                case "_webToken":
                    _mode = (CacheMode)Enum.Parse(typeof(CacheMode), reader.ReadElementString());
                    break;
                case "_useSslCertificate":
                    _hidden = bool.Parse(reader.ReadElementString());
                    break;
                default:
                    // Any element name not listed above stops the load with this exception.
                    throw new InvalidOperationException(string.Format(message, reader.Name));
            }
        }

        reader.ReadEndElement();
    }

    public virtual void WriteXml(XmlWriter writer, bool forExport)
    {
        writer.WriteStartElement("configuration");
        writer.WriteElementString("_connectionString", Label);
        // Description is only written when exporting; a plain write leaves it out.
        if (forExport)
        {
            writer.WriteElementString("_dataFolder", Description);
        }
        SettingsSerializer.XmlWriteRSAKeyValue(KeyProvider, writer, "_rsa", forExport);
        // Reading KeyBlob and DataBlob here may trigger key generation, so writing can change this
        // object's state.
        writer.WriteElementString("_cert", System.Convert.ToBase64String(KeyBlob));
        writer.WriteElementString("_certKey", System.Convert.ToBase64String(DataBlob));
        writer.WriteElementString("_listenPort", Priority.ToString(CultureInfo.InvariantCulture));
        // Optional values are written only when they differ from the constructor defaults (Enabled
        // false, Mode default, Hidden true); a reader keeps those defaults when the element is
        // absent.
        if (Enabled)
        {
            writer.WriteElementString("_enableAnonymization", Enabled.ToString(CultureInfo.InvariantCulture));
        }
        if (Mode != default(CacheMode))
        {
            writer.WriteElementString("_webToken", Mode.ToString());
        }
        if (!Hidden)
        {
            writer.WriteElementString("_useSslCertificate", Hidden.ToString(CultureInfo.InvariantCulture));
        }
        writer.WriteEndElement();
    }
}
