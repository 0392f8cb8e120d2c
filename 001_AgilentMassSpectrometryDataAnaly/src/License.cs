/*
 * Defining TRACE keeps every Trace.WriteLineIf call below compiled in, and the TraceSwitch in
 * TraceSettings then decides at run time what is written. The code manages a trial license kept as
 * a signed XML file whose path is built from company, product and version. InstallTrialLicense
 * writes the User, Install, Expiration and Duration elements, then SignLicenseFile adds an
 * enveloped XML-DSig signature made with an RSA key from a named CSP key container. CheckLicense
 * verifies that signature against the same container, then asks Expires for the effective end
 * date: the earlier of the fixed Expiration and Install plus Duration. UninstallTrialLicense
 * deletes both the container's key pair and the file.
 */
#define TRACE

using System;
using System.Text;
using System.Xml.XPath;
using System.Xml;
using System.Security.Cryptography;
using System.Security.Cryptography.Xml;
using System.Diagnostics;
using System.IO;
using Agilent.MassSpectrometry.DataAnalysis.Quantitative;

#region Trace Support

namespace Agilent.MassSpectrometry.DataAnalysis.Quantitative
{
    /// <summary>
    /// Trace switches
    /// </summary>
    sealed class TraceSettings
    {
        /// <summary>
        /// The private constructor stops instances from being made; every member is static.
        /// </summary>
        private TraceSettings() { }

        /// <summary>
        /// The level comes from the application configuration under this switch name; with no
        /// setting the level is Off, so all three properties below return false.
        /// </summary>
        static TraceSwitch _ts = new TraceSwitch("QuantAnalysis", "QuantAnalysis");

        /// <summary>
        /// True when the switch level is Error or higher; TraceInfo and TraceVerbose need Info and
        /// Verbose.
        /// </summary>
        internal static bool TraceError
        {
            get { return _ts.TraceError; }
        }

        internal static bool TraceInfo 
        {
            get { return _ts.TraceInfo; }
        }

        internal static bool TraceVerbose 
        {
            get { return _ts.TraceVerbose; }
        }
    }
}
#endregion

namespace Agilent.MassSpectrometry.DataAnalysis.Quantitative
{
    public sealed class License
    {
        private License() {}

        // Constants
        private const string CatError = "[ERROR] License";
        /// <summary>
        /// Category label passed with each verbose trace message in this class.
        /// </summary>
        private const string CatVerbose = "[VERBOSE] License";

        internal const string Product = "MassHunter Quantitative Analysis";
        internal const string Container = "Agilent_QuantAnalysis";
        internal const string Expire = "2013-07-01";
        internal const int    Duration = 90;

        #region Public Methods
        /// <summary>
        /// Checks the license file.  Returns true if the license is valid.
        /// </summary>
        /// <param name="company">Agilent Technologies, Inc.</param>
        /// <param name="product">MassHunter Quantitative Analysis</param>
        /// <param name="version">A.00.00</param>
        /// <returns>True if license is valid</returns>
        public static bool CheckLicense(
            string company, string product, string version, string containerName)
        {
            // The signature is checked before the dates, and Expires reads the file again on its
            // own.
            string licenseFilePath = GetLicenseFilePath(company, product, version);
            Trace.WriteLineIf(TraceSettings.TraceVerbose, "License file: " + licenseFilePath, CatVerbose);

            // A missing file is not turned into false here: XmlDocument.Load throws, and
            // CheckLicense does not catch it.
            if (!VerifySignature(licenseFilePath, containerName))
            {
                return false;
            }

            DateTime? expiration = Expires(company, product, version);
            if (!expiration.HasValue)
            {
                Trace.WriteLineIf(TraceSettings.TraceVerbose, "Expiration date not found.", CatVerbose);
                return false;
            }
            // Both sides are local time, because Expires parses its dates with
            // XmlDateTimeSerializationMode.Local.
            if (expiration.Value < DateTime.Now)
            {
                Trace.WriteLineIf(TraceSettings.TraceVerbose, "Expired.", CatVerbose);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Get expiration date from license file. If an entry is missing, return null.
        /// </summary>
        /// <param name="company">Agilent Technologies, Inc.</param>
        /// <param name="product">MassHunter Quantitative Analysis</param>
        /// <param name="version">A.00.00</param>
        /// <returns>Expiration date, or null if an entry is missing</returns>
        public static DateTime? Expires(string company, string product, string version)
        {
            string licenseFilePath = GetLicenseFilePath(company, product, version);

            XmlReaderSettings settings = new XmlReaderSettings();
            // DTDs are refused and no resolver is set, so loading never fetches external entities
            // or schemas.
            settings.DtdProcessing = DtdProcessing.Prohibit;
            settings.XmlResolver = null;
            XPathDocument doc;
            using (XmlReader reader = XmlReader.Create(licenseFilePath, settings))
            {
                doc = new XPathDocument(reader);
            }
            // Each element is found from a fresh navigator by absolute path; a missing element
            // gives null, and so does the whole method.
            XPathNavigator nav = doc.CreateNavigator().SelectSingleNode("/License/Install");
            if (nav == null)
            {
                return null;
            }
            // Malformed text makes XmlConvert throw a FormatException rather than return null.
            DateTime install = XmlConvert.ToDateTime(nav.Value, XmlDateTimeSerializationMode.Local);
            nav = doc.CreateNavigator().SelectSingleNode("/License/Expiration");
            if (nav == null)
            {
                return null;
            }
            DateTime expiration = XmlConvert.ToDateTime(nav.Value, XmlDateTimeSerializationMode.Local);
            nav = doc.CreateNavigator().SelectSingleNode("/License/Duration");
            if (nav == null)
            {
                return null;
            }
            TimeSpan duration = XmlConvert.ToTimeSpan(nav.Value);

            Trace.WriteLineIf(TraceSettings.TraceVerbose, "Install: " + install, CatVerbose);
            Trace.WriteLineIf(TraceSettings.TraceVerbose, "Expiration: " + expiration, CatVerbose);
            Trace.WriteLineIf(TraceSettings.TraceVerbose, "Duration: " + duration, CatVerbose);

            // Worked case: install on day 10 with a duration of 90 days gives day 100; if
            // Expiration is day 80, day 80 is returned, and if it is day 120, day 100 is returned.
            install += duration;

            return (expiration < install) ? expiration : install;
        }

        public static bool Exists(
            string company, string product, string version)
        {
            string licenseFilePath = GetLicenseFilePath(company, product, version);
            // This only tests that the file is present; it checks neither the signature nor the
            // expiry.
            bool exists = File.Exists(licenseFilePath);
            return exists;
        }

        /// <summary>
        /// Generates and signs a license file.
        /// </summary>
        public static void InstallTrialLicense(string company,
                                               string product,
                                               string version,
                                               string containerName,
                                               DateTime expiration,
                                               TimeSpan duration,
                                               bool allowOverwrite)
        {
            string licenseFilePath = GetLicenseFilePath(company, product, version);
            
            string licenseDir = Path.GetDirectoryName(licenseFilePath);
            // The directory is created first because FileStream does not create missing folders.
            if (!Directory.Exists(licenseDir))
            {
                Directory.CreateDirectory(licenseDir);
            }

            // Generates the XML for a trial license file.
            using (FileStream stream = new FileStream(licenseFilePath, 
                                                allowOverwrite ? FileMode.Create : FileMode.CreateNew,
                                                FileAccess.ReadWrite))
                using (XmlTextWriter writer = new XmlTextWriter(stream, Encoding.UTF8))
                {
                    // The stream above uses FileMode.CreateNew when overwriting is not allowed, so
                    // an existing file makes the constructor throw IOException.
                    writer.Formatting = Formatting.Indented;
                    writer.WriteStartDocument();
                    writer.WriteStartElement("License");
                    writer.WriteElementString("User", Environment.UserName);
                    // The install time is always the current moment, written in local mode to
                    // match how Expires reads it.
                    writer.WriteElementString("Install", XmlConvert.ToString(DateTime.Now, XmlDateTimeSerializationMode.Local));
                    writer.WriteElementString("Expiration", XmlConvert.ToString(expiration, XmlDateTimeSerializationMode.Local));
                    // The duration is written as an xs:duration string; 90 days, for example,
                    // becomes "P90D".
                    writer.WriteElementString("Duration", XmlConvert.ToString(duration));
                    writer.WriteEndElement(); // License
                    writer.WriteEndDocument();
                }
            // Signing comes after both writers are disposed, since SignLicenseFile reloads the
            // file from its path and overwrites it.
            SignLicenseFile(licenseFilePath, containerName);
        }

        public static void UninstallTrialLicense(string company, string product, string version, string containerName)
        {
            // We must initialize the CryptoServiceProvider to delete the key pair.
            CspParameters cspParameters = new CspParameters();
            cspParameters.KeyContainerName = containerName;
            RSACryptoServiceProvider provider = new RSACryptoServiceProvider(cspParameters);
            // With PersistKeyInCsp false, Clear removes the key pair from the named container. A
            // later install then generates a new pair, and files signed with the old one no longer
            // verify.
            provider.PersistKeyInCsp = false;
            provider.Clear();

            // Get rid of the license file.
            string licenseFilePath = GetLicenseFilePath(company, product, version);
            // The file is deleted only if present, so a repeated uninstall raises no error for a
            // missing file.
            if (File.Exists(licenseFilePath))
            {
                File.Delete(licenseFilePath);
            }
        }
        #endregion

        #region Private Methods
        private static void SignLicenseFile(string path, string containerName)
        {
            // Locate or create the key container
            CspParameters cspParams = new CspParameters();
            cspParams.KeyContainerName = containerName;
            // Opening the provider with a container name uses the stored key pair, or generates
            // and persists one if the container has none.
            RSACryptoServiceProvider rsaKey = new RSACryptoServiceProvider(cspParams);

            XmlDocument doc = new XmlDocument();
            doc.XmlResolver = null;
            doc.Load(path);
            
            SignedXml signedXml = new SignedXml(doc);
            signedXml.SigningKey = rsaKey;
            Reference reference = new Reference();
            // An empty Uri refers to the whole document. The enveloped transform leaves the
            // Signature element out of the digest, so appending it afterwards does not change what
            // was signed.
            reference.Uri = "";
            XmlDsigEnvelopedSignatureTransform env = new XmlDsigEnvelopedSignatureTransform();
            reference.AddTransform(env);
            signedXml.AddReference(reference);
            signedXml.ComputeSignature();
            XmlElement xmlDigitalSignature = signedXml.GetXml();
            // The signature becomes the last child of the License root element.
            doc.DocumentElement.AppendChild(doc.ImportNode(xmlDigitalSignature, true));

            // The declaration written by InstallTrialLicense is dropped, so the saved file starts
            // directly with the License element.
            if (doc.FirstChild is XmlDeclaration)
            {
                doc.RemoveChild(doc.FirstChild);
            }

            using (XmlTextWriter xmltw = new XmlTextWriter(path, Encoding.UTF8))
            {
                xmltw.Formatting = Formatting.Indented;
                doc.Save(xmltw);
            }
        }

        private static bool VerifySignature(string path, string containerName)
        {
            Trace.WriteLineIf(TraceSettings.TraceVerbose, "Verifying signature: " + path, CatVerbose);
            
            XmlDocument doc = new XmlDocument();
            doc.XmlResolver = null;
            doc.Load(path);

            SignedXml signedXml = new SignedXml(doc);

            // Load signature
            XmlNodeList nodeList = doc.GetElementsByTagName("Signature");
            // The first element named Signature anywhere in the document is used; a file without
            // one fails verification.
            if (nodeList == null || nodeList.Count == 0)
            {
                Trace.WriteLineIf(TraceSettings.TraceVerbose, "Signature element not found", CatVerbose);
                return false;
            }
            signedXml.LoadXml((XmlElement)nodeList[0]);

            // Load key
            CspParameters cspParams = new CspParameters();
            cspParams.KeyContainerName = containerName;
            // The key comes from the same container used for signing. If that container holds no
            // key, a new pair is generated and the check fails.
            RSACryptoServiceProvider rsaKey = new RSACryptoServiceProvider(cspParams);

            // Check signature with key
            bool result = signedXml.CheckSignature(rsaKey);
            // CheckSignature fails when any signed element or value has changed since signing.
            Trace.WriteLineIf(TraceSettings.TraceVerbose, "CheckSignature - " + result, CatVerbose);
            return result;
        }

        /// <summary>
        /// Returns the license file path.
        /// </summary>
        private static string GetLicenseFilePath(string company, string product, string version)
        {
            // The result has the form CommonApplicationData\company\product\version\Product.LIC;
            // each argument becomes one folder level.
            string licenseFile = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
            licenseFile = Path.Combine(licenseFile, company);
            licenseFile = Path.Combine(licenseFile, product);
            licenseFile = Path.Combine(licenseFile, version);
            licenseFile = Path.Combine(licenseFile, "Product.LIC");
            return licenseFile;
        }
        #endregion
    }
}
