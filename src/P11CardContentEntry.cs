/*
 * Holds what is known about one card content entry and prints it to the console: an association ID
 * and reference, flags saying what kind of entry it is, PKCS#11 object containers for the
 * container, public key, private key and certificate, and the decoded .NET public key and X509
 * certificate. Callers fill the properties and then call dumpCardContentEntry, which reads the
 * flags to choose which sections to print. No setter checks its value or ties it to another, so
 * whoever sets the flags must also set the matching objects.
 */
using System;
using System.Security.Cryptography.X509Certificates;

namespace HSPKCS11Utils
{
          /// <summary>
          /// Each property is a plain get/set over a protected field, so subclasses can read and
          /// write the state directly.
          /// </summary>
          public class P11CardContentEntry : IP11CardContentEntry
          {
               //
               //Constructor
               public P11CardContentEntry ()
               {
                    //Initially set flags to unknown
                    m_containerFlags = P11ContentEntryFlags.UNKNOWN;

                    //Initial ref pting to null
                    m_associationReference = null;

                    //Initial object pointers
                    m_containerObj = null;
                    m_publicKeyObj = null;
                    m_privateKeyObj = null;
                    m_certificateObj = null;

                    // m_x509Certificate and m_associationID are not assigned here and keep their
                    // default of null until a caller sets them.
                    m_publicKey = null;
               }



               //
               //public key
               public System.Security.Cryptography.X509Certificates.PublicKey publicKey {
                    get { return m_publicKey; }
                    set { m_publicKey = value; }
               }
               /// <summary>
               /// Read only by the dump, and only when the PUBLIC_KEY flag is set.
               /// </summary>
               protected System.Security.Cryptography.X509Certificates.PublicKey m_publicKey;


               //
               //X509 Certificate
               public System.Security.Cryptography.X509Certificates.X509Certificate2 X509Certificate {
                    get { return m_x509Certificate; }
                    set { m_x509Certificate = value; }
               }
               protected System.Security.Cryptography.X509Certificates.X509Certificate2 m_x509Certificate;


               //
               //Flags
               public P11ContentEntryFlags contentFlags {
                    get { return m_containerFlags; }
                    set { m_containerFlags = value; }
               }                
               /// <summary>
               /// Tested with HasFlag, so an entry flagged both PUBLIC_KEY and CERTIFICATE gets
               /// both sections in the dump.
               /// </summary>
               protected P11ContentEntryFlags m_containerFlags;



               //
               //Association reference
               public System.Object associationReference {
                    get { return m_associationReference; }
                    set { m_associationReference = value; }
               }
               /// <summary>
               /// Held as a plain object; the dump prints its bytes only when its runtime type is
               /// exactly byte[].
               /// </summary>
               protected System.Object m_associationReference;



               //
               //Association ID
               public byte[] associationID {
                    get { return m_associationID; }
                    set { m_associationID = value; }
               }
               /// <summary>
               /// The dump uses its Length, so it must be set before dumping.
               /// </summary>
               protected byte[] m_associationID;



               /// <summary>
               /// The four object containers are stored for callers; the dump does not print any of
               /// them.
               /// </summary>
               public PKCS11ObjectContainer containerObject {
                    get { return m_containerObj; }
                    set { m_containerObj = value; }
               }
               protected PKCS11ObjectContainer m_containerObj;



               public PKCS11ObjectContainer publicKeyObject {
                    get { return m_publicKeyObj; }
                    set { m_publicKeyObj = value; }
               }
               protected PKCS11ObjectContainer m_publicKeyObj;



               public PKCS11ObjectContainer privateKeyObject {
                    get { return m_privateKeyObj; }
                    set { m_privateKeyObj = value; }
               }
               protected PKCS11ObjectContainer m_privateKeyObj;



               public PKCS11ObjectContainer certificateObject {
                    get { return m_certificateObj; }
                    set { m_certificateObj = value; }
               }
               protected PKCS11ObjectContainer m_certificateObj;





               /// <summary>
               /// Prints the common fields, then the public key section if PUBLIC_KEY is set and
               /// the certificate section if CERTIFICATE is set. A field that is dereferenced while
               /// still null throws, and the handler at the end stops the dump at that point.
               /// </summary>
               public void dumpCardContentEntry ()
               {
                    try {
                         System.Console.WriteLine ("[KeyContainer Details]");
                         System.Console.WriteLine ("Association ID:\n" + HSUtils.Utilities.DumpHexWithAscii (m_associationID, m_associationID.Length, null));
                         System.Console.WriteLine ("Content Entry Flags: " + HSUtils.Utilities.enumerationToString (m_containerFlags));
                         System.Console.WriteLine ("Content Entry Association Reference:");
                         // Calling GetType needs a non-null reference; for any type other than
                         // byte[] only the heading above is printed.
                         if (m_associationReference.GetType () == typeof (Byte[])) System.Console.WriteLine (HSUtils.Utilities.DumpHexWithAscii ((Byte[])m_associationReference, ((Byte[])m_associationReference).Length, null));

                         //
                         //Is this entry for a public key?
                         if (m_containerFlags.HasFlag (P11ContentEntryFlags.PUBLIC_KEY)) {
                              System.Console.WriteLine ("*** Public Key Info *** ");
                              System.Console.WriteLine (string.Format ("Key Size: {0}", m_publicKey.Key.KeySize));
                              System.Console.WriteLine ("Key Exchange Alogithm: " + m_publicKey.Key.KeyExchangeAlgorithm);
                              System.Console.WriteLine ("Signature Alogithm: " + m_publicKey.Key.SignatureAlgorithm);

                              System.Console.WriteLine ("Public Key (Raw ASN.1):");
                              // EncodedKeyValue.RawData holds the encoded key value bytes, shown
                              // as hex with ASCII.
                              System.Console.WriteLine (HSUtils.Utilities.DumpHexWithAscii (m_publicKey.EncodedKeyValue.RawData, m_publicKey.EncodedKeyValue.RawData.Length, null));
                         }

                         //
                         //Is this entry for a certificate?
                         if (m_containerFlags.HasFlag (P11ContentEntryFlags.CERTIFICATE)) {
                              System.Console.WriteLine ("*** X509 Certificate Info ***");
                              // The friendly name line is skipped when the name is null or empty.
                              if (m_x509Certificate.FriendlyName != null && m_x509Certificate.FriendlyName.Length > 0)
                                   System.Console.WriteLine ("Friendly Name: " + m_x509Certificate.FriendlyName);
                              // GetNameInfo with false reads the subject name and with true reads
                              // the issuer name, giving the two lines below.
                              System.Console.WriteLine ("Issued To: " + m_x509Certificate.GetNameInfo (X509NameType.SimpleName, false));
                              System.Console.WriteLine ("Issued By: " + m_x509Certificate.GetNameInfo (X509NameType.SimpleName, true));
                              System.Console.WriteLine (string.Format ("Version: V{0}", m_x509Certificate.Version));
                              System.Console.WriteLine ("Serial Number: " + m_x509Certificate.SerialNumber);
                              System.Console.WriteLine ("Signature Alogirthm: " + m_x509Certificate.SignatureAlgorithm.FriendlyName);
                              System.Console.WriteLine ("Issuer: " + m_x509Certificate.Issuer);
                              // NotBefore and NotAfter are given in local time and printed in the
                              // current culture's long date and time formats.
                              System.Console.WriteLine ("Valid From: " + m_x509Certificate.NotBefore.ToLongDateString () + " " + m_x509Certificate.NotBefore.ToLongTimeString ());
                              System.Console.WriteLine ("Valid To: " + m_x509Certificate.NotAfter.ToLongDateString () + " " + m_x509Certificate.NotAfter.ToLongTimeString ());
                              System.Console.WriteLine ("Subject: " + m_x509Certificate.Subject);

                              //Split the public key into lines of 62 chars 
                              string wrappedPublicKey = System.Text.RegularExpressions.Regex.Replace (m_x509Certificate.GetPublicKeyString (), ".{62}", "$0\n");
                              // The regex puts a newline after every full run of 62 characters.
                              // For example, a 140-character key string prints as lines of 62, 62
                              // and 16 characters, and a string whose length is an exact multiple
                              // of 62 ends with a newline.
                              System.Console.WriteLine ("Public Key:\n" + wrappedPublicKey);
                              System.Console.WriteLine ("Public Key Parameters: " + m_x509Certificate.GetKeyAlgorithmParametersString ());

                              X509ExtensionEnumerator eeEnum = m_x509Certificate.Extensions.GetEnumerator ();
                              while (eeEnum.MoveNext ()) {
                                   // Format(true) can give multi-line text ending in a newline;
                                   // trimming the trailing newlines keeps blank lines from
                                   // appearing between extensions.
                                   System.Console.WriteLine (eeEnum.Current.Oid.FriendlyName + ": " + eeEnum.Current.Format (true).TrimEnd (new Char[] { '\n' }));
                              }

                              System.Console.WriteLine ("ThumbPrint: " + m_x509Certificate.Thumbprint);
                         }
                    } catch (Exception e) {
                         // Only the message is printed; the exception does not reach the caller,
                         // and the output printed before it stays on the console.
                         System.Console.WriteLine ("Exception Occurred - " + e.Message + ".");
                    }
               }


          }
     

}
