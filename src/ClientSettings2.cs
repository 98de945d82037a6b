/*
 * Holds a client's configuration (connection string, data folder, listen port, mode and two flags)
 * along with an RSA provider and two byte blobs for a certificate and its key. The blobs are built
 * lazily: their getters call KeyInitializer.InitSelfSignedCert while a field is null. Changing
 * DataFolder or ListenPort clears the blobs, and a DataFolder change also swaps in a new RSA
 * provider. Settings are saved as XML by WriteXml or ToXml, and LoadXml or ReadXml read them back
 * into the fields, rejecting any child element whose name they do not know.
 */
using System;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Xml;

internal class ClientSettings2
{
    private string _connectionString;
    private string _dataFolder;
    private int _listenPort;
    private bool _enableAnonymization;
    private CacheMode _mode;
    private bool _useSslCertificate;

    /// <summary>
    /// Created in the constructor and replaced on each DataFolder change; ReadXml loads "_rsa" into
    /// the current instance rather than creating a new one.
    /// </summary>
    private RSACryptoServiceProvider _keyProvider;
    /// <summary>
    /// Null means not yet built; the Certificate getter builds it on demand.
    /// </summary>
    private byte[] _certificate;
    private byte[] _certificateKey;

    public ClientSettings2()
    {
        // The lowest value the ListenPort setter accepts.
        _listenPort = 1024;
        _useSslCertificate = true;
        _keyProvider = SettingsSerializer.GenerateWindowsUserRsaCsp();
    }

    public string ConnectionString
    {
        get
        {
            return _connectionString;
        }

        set
        {
            // DataFolder changes null both blobs and replace the RSA provider, so the next
            // Certificate or CertificateKey read rebuilds them through KeyInitializer.
            _connectionString = value;
        }
    }

    public string DataFolder
    {
        get
        {
            return _dataFolder;
        }

        set
        {
            // reset keys when the data folder changes
            if (value != _dataFolder)
            {
                _dataFolder = value;
                _certificate = null;
                _keyProvider = SettingsSerializer.GenerateWindowsUserRsaCsp();
                _certificateKey = null;
            }
        }
    }

    public int ListenPort
    {
        set
        {
            // The range check comes first, so an out-of-range value throws and leaves every field
            // unchanged.
            if (value < 1024 || value > 65535) throw new ArgumentOutOfRangeException("value", "Port number must be between 1024 and 65535, inclusive");
            // Unlike a DataFolder change, a port change keeps the RSA provider and clears only the
            // two blobs.
            if (value != _listenPort)
            {
                _certificate = null;
                _certificateKey = null;
                _listenPort = value;
            }
        }

        get
        {
            return _listenPort;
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

    public bool EnableAnonymization
    {
        get { return _enableAnonymization; }
        set { _enableAnonymization = value; }
    }

    public bool UseSslCertificate
    {
        get
        {
            return _useSslCertificate;
        }
        set
        {
            _useSslCertificate = value;
        }
    }

    public int UseSslCertificateState
    {
        get
        {
            // True maps to 1 and false to 0.
            if (_useSslCertificate)
                return 1;

            return 0;
        }
    }

    internal RSACryptoServiceProvider KeyProvider
    {
        get { return _keyProvider; }
    }

    internal byte[] Certificate
    {
        get
        {
            // Runs after construction, after a DataFolder or ListenPort change, or after null is
            // assigned; CertificateKey makes the same call when its own field is null.
            if (_certificate == null) KeyInitializer.InitSelfSignedCert(this);
            return _certificate;
        }

        set { _certificate = value; }
    }

    internal byte[] CertificateKey
    {
        get
        {
            if (_certificateKey == null) KeyInitializer.InitSelfSignedCert(this);
            return _certificateKey;
        }

        set { _certificateKey = value; }
    }

    public virtual void LoadXml(string path)
    {
        var reader = new XmlTextReader(path, XmlNodeType.Document, null);
        // With no resolver, external resources named by the document are not fetched while it is
        // read.
        reader.XmlResolver = null;

        ReadXml(reader);
        reader.Close();
    }

    public virtual string ToXml(bool forExport)
    {
        // The XML is built in memory, and no XML declaration is written because WriteStartDocument
        // is never called.
        var writer = new StringWriter();
        var xmlWriter = new XmlTextWriter(writer);
        // forExport decides whether _dataFolder is written and is also passed on to
        // SettingsSerializer for the RSA key.
        this.WriteXml(xmlWriter, forExport);
        var xml = writer.ToString();
        xmlWriter.Close();
        writer.Close();
        return xml;
    }

    public virtual void ReadXml(XmlReader reader)
    {
        // Consumes the root element whatever its name; the loop then handles its children until
        // the closing tag.
        reader.ReadStartElement();

        while (reader.IsStartElement())
        {
            const string message = "Unexpected element '{0}' in configuration";

            // Name includes any namespace prefix, so a prefixed element matches no case and is
            // rejected.
            var localName = reader.Name;

            if (localName == null)
            {
                throw new InvalidOperationException(string.Format(message, reader.Name));
            }

            switch (localName)
            {
                case "_connectionString":
                    _connectionString = reader.ReadElementString();
                    break;
                case "_dataFolder":
                    _dataFolder = reader.ReadElementString();
                    break;
                case "_rsa":
                    // Key data goes into the existing provider, which the constructor or a
                    // DataFolder change created.
                    SettingsSerializer.XmlReadRSAKeyValue(_keyProvider, reader, "_rsa");
                    break;
                case "_cert":
                    _certificate = SettingsSerializer.XmlReadBase64(reader, "_cert");
                    break;
                case "_certKey":
                    _certificateKey = SettingsSerializer.XmlReadBase64(reader, "_certKey");
                    break;
                case "_listenPort":
                    // Read directly into the field, so the 1024 to 65535 check in the ListenPort
                    // setter does not apply, and the blobs are not cleared.
                    _listenPort = int.Parse(reader.ReadElementString(), CultureInfo.InvariantCulture);
                    break;
                case "_enableAnonymization":
                    // bool.Parse accepts "True" or "false" in any letter case and throws on any
                    // other text.
                    _enableAnonymization = bool.Parse(reader.ReadElementString());
                    break;
                case "_webToken":
                    // The element named _webToken holds Mode; Enum.Parse takes a member name or a
                    // numeric string and throws on anything else.
                    _mode = (CacheMode)Enum.Parse(typeof(CacheMode), reader.ReadElementString());
                    break;
                case "_useSslCertificate":
                    _useSslCertificate = bool.Parse(reader.ReadElementString());
                    break;
                default:
                    // Any element name not listed above stops the load.
                    throw new InvalidOperationException(string.Format(message, reader.Name));
            }
        }

        reader.ReadEndElement();
    }

    public virtual void WriteXml(XmlWriter writer, bool forExport)
    {
        // ReadXml does not check the root's name, only its children.
        writer.WriteStartElement("configuration");
        writer.WriteElementString("_connectionString", ConnectionString);
        // DataFolder is only written when exporting; a plain write leaves it out.
        if (forExport)
        {
            writer.WriteElementString("_dataFolder", DataFolder);
        }
        // The key is written before the certificate blobs, and ReadXml accepts the children in any
        // order.
        SettingsSerializer.XmlWriteRSAKeyValue(KeyProvider, writer, "_rsa", forExport);
        // Reading Certificate and CertificateKey here may trigger key generation, so writing can
        // change this object's state.
        writer.WriteElementString("_cert", Convert.ToBase64String(Certificate));
        writer.WriteElementString("_certKey", Convert.ToBase64String(CertificateKey));
        // Uses the invariant culture, matching the int.Parse call in ReadXml.
        writer.WriteElementString("_listenPort", ListenPort.ToString(CultureInfo.InvariantCulture));
        // Optional values are written only when they differ from the constructor defaults
        // (EnableAnonymization false, Mode default, UseSslCertificate true); a reader keeps those
        // defaults when the element is absent.
        if (EnableAnonymization)
        {
            writer.WriteElementString("_enableAnonymization", EnableAnonymization.ToString(CultureInfo.InvariantCulture));
        }
        if (Mode != default(CacheMode))
        {
            writer.WriteElementString("_webToken", Mode.ToString());
        }
        if (!UseSslCertificate)
        {
            writer.WriteElementString("_useSslCertificate", UseSslCertificate.ToString(CultureInfo.InvariantCulture));
        }
        // Closes "configuration", which is the closing tag that ReadXml consumes with
        // ReadEndElement.
        writer.WriteEndElement();
    }
}
