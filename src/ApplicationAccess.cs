/*
 * Holds one application login's credentials and flags, and round-trips them through an XML element
 * named ApplicationAccess. Setting a different Password replaces the RSA provider and clears both
 * cached password byte arrays, and a new AccessLevel clears those caches too. The
 * EncryptedPassword and DecryptedPassword getters call LazyLoader.Load when their cache is null.
 * ToXml and LoadFromXml wrap WriteXml and ReadXml over strings, and the plain password is written
 * under a "Comment" element only when encryption is off.
 */
using System;
using System.Security.Cryptography;
using System.Xml;
using System.IO;
using System.Globalization;

internal class ApplicationAccess
{
	public string UserName
	{
		get { return _userName; }
		set { _userName = value; }
	}

	public string Password
	{
		get { return _password; }
		set
		{
			if (value != _password)
			{
				_password = value;
				// A new password gets a new provider, and the cleared arrays are rebuilt on their
				// next read by the lazy getters.
				_rsaProvider = XmlKeyHelper.CreateRsaCryptoServiceProvider();
				_encryptedPassword = null;
				_decryptedPassword = null;
			}
		}
	}
	
	public int AccessLevel
	{
		get { return _accessLevel; }
		set
		{
			// Only 0, 1 and 2 pass; for example, 3 throws before any state changes.
			if ((value < 0) || (value > 2))
			{
				throw new ArgumentOutOfRangeException("value", "Source value is not valid. Must be between 0 and 2");
			}

			if (value != _accessLevel)
			{
				_decryptedPassword = null;
				_encryptedPassword = null;
				_accessLevel = value;
			}
		}
	}

	public SettingKind ApiSource
	{
		get { return _apiSource; }
		set { _apiSource = value; }
	}

	public bool IsAutologinSupported
	{
		get { return _autologinSupported; }
		set { _autologinSupported = value; }
	}

	public bool IsAutologinEnabled
	{
		get { return _isAutologinEmabled; }
		set { _isAutologinEmabled = value; }
	}

	public int LockState
	{
		// Yields 1 when autologin is enabled and 0 otherwise.
		get { return _isAutologinEmabled ? 1 : 0; }
	}

	internal RSACryptoServiceProvider RsaProvider
	{
		get { return _rsaProvider; }
	}
	
	internal byte[] EncryptedPassword
	{
		get
		{
			// A null cache calls LazyLoader.Load on this instance; whatever the field holds
			// afterwards is returned.
			if (_encryptedPassword == null)
				LazyLoader.Load(this);
			return _encryptedPassword;
		}
		set { _encryptedPassword = value; }
	}
	
	internal byte[] DecryptedPassword
	{
		get
		{
			if (_decryptedPassword == null)
				LazyLoader.Load(this);
			return _decryptedPassword;
		}
		set { _decryptedPassword = value; }
	}

	public virtual void LoadFromXml(string xmlData)
	{
        // The string is parsed as an element fragment, with DTD processing prohibited.
        XmlTextReader reader = new XmlTextReader(xmlData, XmlNodeType.Element, null);
        reader.DtdProcessing = DtdProcessing.Prohibit;
        ReadXml(reader);
        reader.Close();
	}

	public virtual string ToXml(bool encryptPassword)
	{
		StringWriter stringWriter = new StringWriter();
		XmlTextWriter xmlWriter = new XmlTextWriter(stringWriter);
		WriteXml(xmlWriter, encryptPassword);
		xmlWriter.Close();
		string xml = stringWriter.ToString();
		stringWriter.Close();
		return xml;
	}

	public virtual void ReadXml(XmlReader reader)
	{
		// Move past container
		reader.ReadStartElement();

		// Child elements may come in any order until the container's end tag, and an unknown name
		// throws instead of being skipped.
		while (reader.IsStartElement())
		{
			switch (reader.Name)
			{
				case "UserName":
					_userName = reader.ReadElementString();
					break;
				case "Comment":
					_password = reader.ReadElementString();
					break;
				case "Password":
					// Key data is loaded into the existing provider rather than into a field.
					XmlKeyHelper.Read(_rsaProvider, reader, "Password");
					break;
				case "EncryptedPassword":
					_encryptedPassword = XmlKeyHelper.Read(reader, "EncryptedPassword");
					break;
				case "DecryptedPassword":
					_decryptedPassword = XmlKeyHelper.Read(reader, "DecryptedPassword");
					break;
				case "Source":
					// Assigns the field directly, so the 0 to 2 check in AccessLevel is not
					// applied to loaded values.
					_accessLevel = Int32.Parse(reader.ReadElementString(), CultureInfo.InvariantCulture);
					break;
				case "ApiSource":
					_apiSource = (SettingKind)Enum.Parse(typeof(SettingKind), reader.ReadElementString());
					break;
				case "AutologinSupported":
					_autologinSupported = Boolean.Parse(reader.ReadElementString());
					break;
				case "AutologinEnabled":
					_isAutologinEmabled = Boolean.Parse(reader.ReadElementString());
					break;
				default:
					string args = String.Format("Deserialize invalid property {0}", reader.Name);
					throw new InvalidOperationException(args);
			}
		}
		
		// Read the closing container element
		reader.ReadEndElement();
	}

	public virtual void WriteXml(XmlWriter writer, bool encryptPassword)
	{
		writer.WriteStartElement("ApplicationAccess");
		writer.WriteElementString("UserName", UserName);
		if (!encryptPassword)
			writer.WriteElementString("Comment", Password);
		XmlKeyHelper.Write(RsaProvider, writer, "Password", encryptPassword);
		// Reading these properties may trigger the lazy load, and Convert.ToBase64String throws if
		// the array is still null.
		writer.WriteElementString("EncryptedPassword", Convert.ToBase64String(EncryptedPassword));
		writer.WriteElementString("DecryptedPassword", Convert.ToBase64String(DecryptedPassword));
		writer.WriteElementString("Source", AccessLevel.ToString(CultureInfo.InvariantCulture));
		// Optional elements are written only away from their defaults: AutologinSupported when
		// true, ApiSource when not the default enum value, and AutologinEnabled only when false.
		if (IsAutologinSupported)
			writer.WriteElementString("AutologinSupported", IsAutologinSupported.ToString(CultureInfo.InvariantCulture));
		if (ApiSource != default(SettingKind))
			writer.WriteElementString("ApiSource", ApiSource.ToString());
		if (!IsAutologinEnabled)
			writer.WriteElementString("AutologinEnabled", IsAutologinEnabled.ToString(CultureInfo.InvariantCulture));
		writer.WriteEndElement();
	}
	
	public ApplicationAccess()
	{
		_accessLevel = 0;
		// Autologin starts enabled, which is why WriteXml omits AutologinEnabled when it is true.
		_isAutologinEmabled = true;
		_rsaProvider = XmlKeyHelper.CreateRsaCryptoServiceProvider();
	}

	#region Fields

	private string _userName;
	private string _password;
	
	private int _accessLevel;
	private bool _autologinSupported;
	private SettingKind _apiSource;
	private bool _isAutologinEmabled;

	/// <summary>
	/// Replaced whenever Password changes to a different value.
	/// </summary>
	private RSACryptoServiceProvider _rsaProvider;
	private byte[] _encryptedPassword;
	private byte[] _decryptedPassword;

	#endregion 
}
