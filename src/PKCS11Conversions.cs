using System;
using HSPKCS11Wrapper;
using NLog;


namespace HSPKCS11Utils
{
          public class PKCS11Conversions
          {
               

               /// <summary>
               /// Primary class logging interface.
               /// </summary>
               protected static readonly Logger _logger = LogManager.GetCurrentClassLogger ();



               //
               //Constructor
               public PKCS11Conversions ()
               {}





			  /// <summary>
			  /// (Internal) Take the components of an RSA Modulus and Exponent and create an ASN.1 formatted public key.
			  /// </summary>
			  /// <returns>The create ASN E.1 DER public key.</returns>
			  /// <param name="modulus">Modulus Attribute</param>
			  /// <param name="exponent">Exponent Attribute</param>
			  /// <param name="outData">Buffer holding exponent value</param>
			  /// <param name="outDataSz">Length of Exponent Buffer</param>
			  PKCS11ReturnCode createASN1DERPublicKey (ref CK_ATTRIBUTE modulus, ref CK_ATTRIBUTE exponent, ref byte [] outData, ref int outDataSz)
			  {
				  // The result stays CKR_OK unless one of the steps below assigns a code.
				  PKCS11ReturnCode rc = PKCS11ReturnCode.CKR_OK;

				  //
				  //Go
				  try {
					  //Check calling arguments
					  if (modulus.ulValueLen == 0 || exponent.ulValueLen == 0 || outData == null) throw new PKCS11Exception ("One or more calling arguments is invalid.", PKCS11ReturnCode.CKR_ARGUMENTS_BAD);

					  // Every call that passes the argument check returns this code.
					  rc = PKCS11ReturnCode.FUNCTION_NOT_IMPLEMENTED;
					  
				  } catch (PKCS11Exception e) {
					  //Return the error code and log the exception
					  rc = e.returnCode;
					  // Only PKCS11Exception is caught and logged here. Any other exception type
					  // reaches the caller.
					  _logger.Error ("PKCS#11 Exception Occurred - " + e.Message + ".");
				  }

				  //
				  //Done
				  return (rc);
			  }


          }
     

}
