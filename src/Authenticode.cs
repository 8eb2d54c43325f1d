/*
 * Signs a file in place with the Mssign32 signer functions, and finds signing certificates in the
 * current user's personal store and then the local machine's. SignFile checks its inputs and maps
 * the two algorithm selectors to a numeric id and an OID string. It then builds four unmanaged
 * structures: the signer certificate, the subject file, the signature options and the key
 * provider. On Windows NT 6.2.9200 or later it calls SignerSignEx2. Otherwise it calls
 * SignerSignEx and then a separate SignerTimeStamp. Every unmanaged block is either one of those
 * four pointers or an entry in a shared allocations list, and SignFile's finally block frees all
 * of them before it rethrows any error.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace CodeSigning
{
    internal static class Authenticode
    {
        /// <summary>
        /// These HRESULT values are matched only in GetErrorMessage to choose a readable message. A
        /// code not listed there gets a formatted numeric message instead.
        /// </summary>
        private const int ErrorInternetCannotConnect = -2147012867;
        private const int ErrorSharingViolation = -2147024864;
        private const int BadKeyset = -2146893802;
        private const int NoKey = -2146893811;
        private const int Permission = -2146893808;
        private const int BadSignature = -2146893818;
        private const int NoKeyProperty = -2146885621;
        private const int SilentContext = -2146893790;
        private const int CardCancelledByUser = -2146434962;
        private const int NoSmartCard = -2146435060;
        private const int UnknownCard = -2146435059;
        private const int AccessDenied = -2147024891;
        private const int SubjectFormUnknown = -2146762749;
        private const int FileError = -2146885629;
        /// <summary>
        /// The two key flags are ORed together for CryptAcquireCertificatePrivateKey. NCryptKeySpec
        /// is the keySpec value that marks the returned handle as an NCrypt key rather than a CAPI
        /// provider.
        /// </summary>
        private const uint AllowNCryptKeyFlag = 65536;
        private const uint PreferNCryptKeyFlag = 131072;
        private const uint SilentFlag = 64;
        private const uint NCryptKeySpec = 4294967295;
        private const uint KeyExchange = 1;
        private const uint SignatureKey = 2;

        [DllImport("Mssign32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern int SignerSign(
          IntPtr subjectInfo,
          IntPtr signerCert,
          IntPtr signatureInfo,
          IntPtr providerInfo,
          string timestampUrl,
          IntPtr request,
          IntPtr sipData);

        /// <summary>
        /// Used by SignEx2. The timestamp OID is marshalled as an ANSI string while the URL is
        /// UTF-16, and the returned signer context must be released with SignerFreeSignerContext.
        /// </summary>
        [DllImport("Mssign32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern int SignerSignEx2(
          int flags,
          IntPtr subjectInfo,
          IntPtr signerCert,
          IntPtr signatureInfo,
          IntPtr providerInfo,
          int timestampFlags,
          [MarshalAs(UnmanagedType.LPStr)] string timestampAlgorithmOid,
          string timestampUrl,
          IntPtr request,
          IntPtr sipData,
          out IntPtr signerContext,
          IntPtr cryptoPolicy,
          IntPtr reserved);

        [DllImport("Mssign32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern int SignerSignEx(
          int flags,
          IntPtr subjectInfo,
          IntPtr signerCert,
          IntPtr signatureInfo,
          IntPtr providerInfo,
          string timestampUrl,
          IntPtr request,
          IntPtr sipData,
          out IntPtr signerContext);

        [DllImport("Mssign32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern int SignerFreeSignerContext(IntPtr signerContext);

        /// <summary>
        /// Used only on the older path, after SignerSignEx has already succeeded without a
        /// timestamp.
        /// </summary>
        [DllImport("Mssign32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern int SignerTimeStamp(IntPtr subjectInfo, string timestampUrl, IntPtr request, IntPtr sipData);

        /// <summary>
        /// The context returned here belongs to the caller and must be released with
        /// CertFreeCertificateContext; SignFile does this in its finally block.
        /// </summary>
        [DllImport("Crypt32.DLL", CharSet = CharSet.Unicode, SetLastError = true, CallingConvention = CallingConvention.StdCall)]
        private static extern IntPtr CertCreateCertificateContext(int encodingType, byte[] encoded, int encodedLength);

        [DllImport("Crypt32.DLL", SetLastError = true)]
        private static extern bool CertFreeCertificateContext(IntPtr certContext);

        [DllImport("Crypt32.dll", SetLastError = true)]
        private static extern bool CryptAcquireCertificatePrivateKey(
          IntPtr certContext,
          uint flags,
          IntPtr parameters,
          out IntPtr keyHandle,
          out uint keySpec,
          out bool callerFreeKey);

        /// <summary>
        /// Returns a status where zero means success. With a null output buffer it reports only the
        /// required byte count in resultLength.
        /// </summary>
        [DllImport("NCrypt.dll", CharSet = CharSet.Unicode)]
        private static extern int NCryptGetProperty(
          IntPtr objectHandle,
          string property,
          byte[] output,
          int outputLength,
          out int resultLength,
          int flags);

        [DllImport("NCrypt.dll")]
        private static extern int NCryptFreeObject(IntPtr objectHandle);

        [DllImport("Advapi32.dll", SetLastError = true)]
        private static extern bool CryptReleaseContext(IntPtr provider, uint flags);

        /// <summary>
        /// Argument checks throw their own exception types before any unmanaged memory exists.
        /// After that, every failure is caught and thrown again from finally as a plain Exception
        /// that carries only a message, once all memory is released. hashAlgorithm and
        /// timestampHashAlgorithm act on 0, 2 or 3; any other value, 1 included, keeps the defaults
        /// set before the switches.
        /// </summary>
        public static void SignFile(
          string filePath,
          X509Certificate2 certificate,
          string timestampUrl,
          bool useRfc3161,
          bool includeDescription,
          string description,
          string descriptionUrl,
          int hashAlgorithm,
          int timestampHashAlgorithm,
          bool appendSignature)
        {
            if (string.IsNullOrEmpty(filePath))
                throw new ArgumentException(Messages.C(), Messages.c());
            if (!File.Exists(filePath))
                throw new FileNotFoundException(Messages.D() + filePath, filePath);
            if (certificate == null)
                throw new ArgumentNullException(Messages.d(), Messages.E());
            if (!certificate.HasPrivateKey)
                throw new CryptographicException(Messages.e());
            // Signing writes the signature into the file itself, so a read-only file is rejected
            // before any native call.
            if ((File.GetAttributes(filePath) & FileAttributes.ReadOnly) == FileAttributes.ReadOnly)
                throw new IOException(Messages.F() + filePath);
            string errorMessage = null;
            IntPtr signerCert = IntPtr.Zero;
            IntPtr subjectInfo = IntPtr.Zero;
            IntPtr signatureInfo = IntPtr.Zero;
            IntPtr providerInfo = IntPtr.Zero;
            IntPtr certContext = IntPtr.Zero;
            // Strings and nested structs are tracked here and freed in finally, after the four
            // top-level pointers are passed to FreeStructure.
            List<IntPtr> allocations = new List<IntPtr>();
            // Default id for any selector other than 0, 2 or 3. For example, hashAlgorithm 2
            // changes it to 32781, while 7 leaves 32780.
            uint hashAlgorithmId = 32780;
            string timestampOid = Messages.f();
            switch (hashAlgorithm)
            {
                case 0:
                    hashAlgorithmId = 32772U;
                    break;
                case 2:
                    hashAlgorithmId = 32781U;
                    break;
                case 3:
                    hashAlgorithmId = 32782U;
                    break;
            }
            switch (timestampHashAlgorithm)
            {
                case 0:
                    timestampOid = Messages.G();
                    break;
                case 2:
                    timestampOid = Messages.g();
                    break;
                case 3:
                    timestampOid = Messages.H();
                    break;
            }
            try
            {
                // The builders run in this order inside try so that any pointer already created is
                // still released in finally if a later builder throws; pointers not reached stay
                // zero and FreeStructure skips them.
                signerCert = Authenticode.CreateSignerCert(certificate, allocations, out certContext);
                subjectInfo = Authenticode.CreateSubjectInfo(filePath, allocations);
                signatureInfo = Authenticode.CreateSignatureInfo(includeDescription, description, descriptionUrl, hashAlgorithmId, allocations);
                providerInfo = Authenticode.CreateProviderInfo(certificate, allocations);
                // Only NT platforms at this version or above use SignerSignEx2 with append and RFC
                // 3161 options; all others use the SignerSignEx path.
                Version version = new Version(6, 2, 9200, 0);
                if (Environment.OSVersion.Platform == PlatformID.Win32NT && Environment.OSVersion.Version >= version)
                    Authenticode.SignEx2(subjectInfo, signerCert, signatureInfo, providerInfo, appendSignature, timestampOid, useRfc3161, timestampUrl);
                else
                    Authenticode.SignEx(subjectInfo, signerCert, signatureInfo, providerInfo, timestampUrl);
            }
            catch (CryptographicException ex)
            {
                // For a CryptographicException this is its HResult. Two codes get dedicated
                // messages, and any other code gets a prefix followed by the exception text.
                int hrForException = Marshal.GetHRForException(ex);
                if (hrForException == -2147024810)
                    errorMessage = Messages.I();
                else if (hrForException == -2146885623)
                    errorMessage = Messages.h();
                else
                    errorMessage = Messages.i() + ex.Message;
            }
            catch (Exception ex)
            {
                errorMessage = ex.Message;
            }
            finally
            {
                // Each type must match the struct written at that pointer. These structs hold only
                // integer, bool and pointer fields, so DestroyStructure does not free the blocks
                // they point to; the allocations list covers those.
                Authenticode.FreeStructure(signerCert, typeof(Authenticode.SignerParams));
                Authenticode.FreeStructure(subjectInfo, typeof(Authenticode.SubjectInfo));
                Authenticode.FreeStructure(signatureInfo, typeof(Authenticode.SignOptions));
                Authenticode.FreeStructure(providerInfo, typeof(Authenticode.KeyContainer));
                foreach (IntPtr allocation in allocations)
                    Marshal.FreeHGlobal(allocation);
                // The certificate context is freed last, and any failure while freeing it is
                // ignored so the pending error can still be thrown.
                if (certContext != IntPtr.Zero)
                {
                    try
                    {
                        Authenticode.CertFreeCertificateContext(certContext);
                    }
                    catch
                    {
                    }
                }
                // Throwing here replaces the original exception, so callers see only the message
                // text, never the original type or stack.
                if (!string.IsNullOrEmpty(errorMessage))
                    throw new Exception(errorMessage);
            }
        }
        /// <summary>
        /// Looks up the current user's personal store first and moves to the local machine only
        /// when it finds nothing. The search also returns expired or untrusted certificates,
        /// because validOnly is false. The store field always refers to whichever store is open, so
        /// finally closes exactly one.
        /// </summary>
        public static X509Certificate2 FindCertificateBySubject(string subject)
        {
            if (string.IsNullOrEmpty(subject))
                throw new ArgumentException(Messages.J(), Messages.j());
            X509Store x509Store = null;
            try
            {
                x509Store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
                x509Store.Open(OpenFlags.ReadOnly);
                X509Certificate2Collection certificate2Collection = x509Store.Certificates.Find(X509FindType.FindBySubjectName, (object)subject, false);
                if (certificate2Collection.Count == 0)
                {
                    // The user store is closed before the variable is reused, so the machine store
                    // opened next is the only one left for finally to close.
                    x509Store.Close();
                    x509Store = new X509Store(StoreName.My, StoreLocation.LocalMachine);
                    x509Store.Open(OpenFlags.ReadOnly);
                    certificate2Collection = x509Store.Certificates.Find(X509FindType.FindBySubjectName, (object)subject, false);
                    if (certificate2Collection.Count == 0)
                        throw new Exception(Messages.K() + subject + Messages.k());
                }
                // Among several matches it prefers a certificate with a private key and the latest
                // NotAfter. For example, with A (no key), B (key, expires sooner) and C (key,
                // expires later), it returns C. If no match has a key, the first match is
                // returned.
                if (certificate2Collection.Count > 1)
                {
                    X509Certificate2 best = null;
                    foreach (X509Certificate2 x509Certificate2 in certificate2Collection)
                    {
                        if (x509Certificate2.HasPrivateKey && (best == null || x509Certificate2.NotAfter > best.NotAfter))
                            best = x509Certificate2;
                    }
                    if (best != null)
                        return best;
                }
                return certificate2Collection[0];
            }
            finally
            {
                x509Store?.Close();
            }
        }
        /// <summary>
        /// Unlike the subject search, this returns the first match with no preference for a private
        /// key. It searches the user store and then the machine store in the same way.
        /// </summary>
        public static X509Certificate2 FindCertificateByThumbprint(string thumbprint)
        {
            if (string.IsNullOrEmpty(thumbprint))
                throw new ArgumentException(Messages.L(), Messages.l());
            // Three substrings are replaced with Messages.m() and the result is upper-cased, so
            // the text passed to Find is normalised before the lookup.
            thumbprint = thumbprint.Replace(Messages.M(), Messages.m()).Replace(Messages.N(), Messages.m()).Replace(Messages.n(), Messages.m()).ToUpperInvariant();
            X509Store x509Store = null;
            try
            {
                x509Store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
                x509Store.Open(OpenFlags.ReadOnly);
                X509Certificate2Collection certificate2Collection = x509Store.Certificates.Find(X509FindType.FindByThumbprint, (object)thumbprint, false);
                if (certificate2Collection.Count == 0)
                {
                    x509Store.Close();
                    x509Store = new X509Store(StoreName.My, StoreLocation.LocalMachine);
                    x509Store.Open(OpenFlags.ReadOnly);
                    certificate2Collection = x509Store.Certificates.Find(X509FindType.FindByThumbprint, (object)thumbprint, false);
                    if (certificate2Collection.Count == 0)
                        throw new Exception(Messages.O() + thumbprint + Messages.k());
                }
                return certificate2Collection[0];
            }
            finally
            {
                x509Store?.Close();
            }
        }
        /// <summary>
        /// Zero pointers are skipped, so structures a failed build never created are ignored.
        /// Exceptions are swallowed so the remaining cleanup in SignFile still runs.
        /// </summary>
        private static void FreeStructure(IntPtr pointer, Type structureType)
        {
            if (pointer == IntPtr.Zero)
                return;
            try
            {
                Marshal.DestroyStructure(pointer, structureType);
                Marshal.FreeHGlobal(pointer);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Tries three sources in order and returns the first container it can build. The first is
        /// the handle from CryptAcquireCertificatePrivateKey when it is an NCrypt key. The second
        /// is an RSACng or ECDsaCng key object. The third is a legacy RSACryptoServiceProvider.
        /// Zero means none matched, and the signer functions then receive a null provider pointer.
        /// </summary>
        private static IntPtr CreateProviderInfo(X509Certificate2 certificate, List<IntPtr> allocations)
        {
            if (certificate == null || !certificate.HasPrivateKey)
                return IntPtr.Zero;
            IntPtr providerInfo = Authenticode.CreateNCryptProviderInfo(certificate, allocations);
            if (providerInfo != IntPtr.Zero)
                return providerInfo;
            try
            {
                // Both keys are fetched, but the ECDsa branch is tried only when the RSA key is
                // not an RSACng. A key with no provider name or no key name falls through to the
                // next attempt.
                RSA privateKey = certificate.GetRSAPrivateKey();
                ECDsa ecDsaPrivateKey = certificate.GetECDsaPrivateKey();
                RSACng rsaCng = privateKey as RSACng;
                if (rsaCng != null)
                {
                    string provider = rsaCng.Key.Provider.Provider;
                    string keyName = rsaCng.Key.KeyName;
                    if (!string.IsNullOrEmpty(provider) && !string.IsNullOrEmpty(keyName))
                        return Authenticode.CreateKeyContainer(provider, keyName, 0U, 0U, 2U, allocations);
                }
                else
                {
                    ECDsaCng ecDsaCng = ecDsaPrivateKey as ECDsaCng;
                    if (ecDsaCng != null)
                    {
                        string provider = ecDsaCng.Key.Provider.Provider;
                        string keyName = ecDsaCng.Key.KeyName;
                        if (!string.IsNullOrEmpty(provider) && !string.IsNullOrEmpty(keyName))
                            return Authenticode.CreateKeyContainer(provider, keyName, 0U, 0U, 2U, allocations);
                    }
                }
            }
            catch (CryptographicException)
            {
            }
            try
            {
                // This last attempt reads the legacy PrivateKey property and passes the CSP's own
                // provider type and key number, where the CNG cases pass zero for both.
                RSACryptoServiceProvider cspKey = certificate.PrivateKey as RSACryptoServiceProvider;
                if (cspKey != null)
                    return Authenticode.CreateKeyContainer(cspKey.CspKeyContainerInfo.ProviderName, cspKey.CspKeyContainerInfo.KeyContainerName, (uint)cspKey.CspKeyContainerInfo.ProviderType, (uint)cspKey.CspKeyContainerInfo.KeyNumber, 2U, allocations);
            }
            catch (CryptographicException)
            {
            }
            return IntPtr.Zero;
        }

        /// <summary>
        /// Returns zero on any failure, and every exception is swallowed. The key handle is freed
        /// only when CryptAcquireCertificatePrivateKey says the caller owns it: a CNG key with
        /// NCryptFreeObject, a CAPI provider with CryptReleaseContext.
        /// </summary>
        private static IntPtr CreateNCryptProviderInfo(X509Certificate2 certificate, List<IntPtr> allocations)
        {
            IntPtr keyHandle = IntPtr.Zero;
            bool callerFreeKey = false;
            uint keySpec = 0U;
            try
            {
                IntPtr handle = certificate.Handle;
                if (handle == IntPtr.Zero)
                    return IntPtr.Zero;
                // The flags allow and prefer an NCrypt key. A false result or a zero handle ends
                // the attempt, and CreateProviderInfo moves on to its fallbacks.
                if (!Authenticode.CryptAcquireCertificatePrivateKey(handle, AllowNCryptKeyFlag | PreferNCryptKeyFlag, IntPtr.Zero, out keyHandle, out keySpec, out callerFreeKey) || keyHandle == IntPtr.Zero)
                    return IntPtr.Zero;
                // Only an NCrypt handle is turned into a container here. A CAPI handle is released
                // in finally and zero is returned.
                if (keySpec == NCryptKeySpec)
                {
                    string providerName = Authenticode.GetNCryptStringProperty(keyHandle, Messages.o());
                    string keyName = Authenticode.GetNCryptStringProperty(keyHandle, Messages.P());
                    // The container holds copies of the two names, not the key handle, so
                    // releasing the handle in finally leaves the container usable.
                    if (!string.IsNullOrEmpty(providerName) && !string.IsNullOrEmpty(keyName))
                        return Authenticode.CreateKeyContainer(providerName, keyName, 0U, 0U, 2U, allocations);
                }
            }
            catch
            {
            }
            finally
            {
                if (callerFreeKey && keyHandle != IntPtr.Zero)
                {
                    if (keySpec == NCryptKeySpec)
                        Authenticode.NCryptFreeObject(keyHandle);
                    else
                        Authenticode.CryptReleaseContext(keyHandle, 0U);
                }
            }
            return IntPtr.Zero;
        }

        /// <summary>
        /// Uses the two-call pattern: the first call gets the byte count and the second fills a
        /// buffer of that size. For example, a size of 10 bytes decodes to 5 UTF-16 characters, and
        /// trimming the trailing NUL leaves 4. Any non-zero status or a size of zero returns null.
        /// </summary>
        private static string GetNCryptStringProperty(IntPtr keyHandle, string property)
        {
            if (Authenticode.NCryptGetProperty(keyHandle, property, null, 0, out int size, 0) != 0 || size <= 0)
                return null;
            byte[] buffer = new byte[size];
            return Authenticode.NCryptGetProperty(keyHandle, property, buffer, buffer.Length, out size, 0) != 0 ? null : Encoding.Unicode.GetString(buffer).TrimEnd('\0');
        }

        /// <summary>
        /// Both name strings are recorded in allocations. The container block itself is returned to
        /// the caller, who frees it through FreeStructure as a KeyContainer.
        /// </summary>
        private static IntPtr CreateKeyContainer(string providerName, string keyName, uint providerType, uint keySpec, uint keyChoice, List<IntPtr> allocations)
        {
            IntPtr providerNamePointer = Marshal.StringToHGlobalUni(providerName);
            IntPtr keyNamePointer = Marshal.StringToHGlobalUni(keyName);
            allocations.Add(providerNamePointer);
            allocations.Add(keyNamePointer);
            KeyContainer container = new KeyContainer()
            {
                Size = (uint)Marshal.SizeOf(typeof(KeyContainer)),
                ProviderType = providerType,
                KeySpec = keySpec,
                KeyChoice = keyChoice,
                ProviderName = providerNamePointer,
                KeyName = new KeyContainer.KeyUnion()
                {
                    Pointer = keyNamePointer
                }
            };
            IntPtr containerPointer = Marshal.AllocHGlobal(Marshal.SizeOf<KeyContainer>(container));
            Marshal.StructureToPtr<KeyContainer>(container, containerPointer, false);
            return containerPointer;
        }
        private static IntPtr CreateSubjectInfo(string filePath, List<IntPtr> allocations)
        {
            // A zeroed uint is allocated as the Data field. SubjectChoice 1 selects the file-info form
            // of the union.
            IntPtr dataPointer = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(uint)));
            allocations.Add(dataPointer);
            Marshal.WriteInt32(dataPointer, 0);
            IntPtr fileNamePointer = Marshal.StringToHGlobalUni(filePath);
            allocations.Add(fileNamePointer);
            CryptProviderInfo fileInfo = new CryptProviderInfo()
            {
                Size = (uint)Marshal.SizeOf(typeof(CryptProviderInfo)),
                FileName = fileNamePointer,
                Reserved = IntPtr.Zero
            };
            // The nested file-info block goes into allocations because only the outer SubjectInfo
            // pointer is handed back and released by type.
            IntPtr fileInfoPointer = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(CryptProviderInfo)));
            allocations.Add(fileInfoPointer);
            Marshal.StructureToPtr<CryptProviderInfo>(fileInfo, fileInfoPointer, false);
            SubjectInfo subject = new SubjectInfo()
            {
                Size = (uint)Marshal.SizeOf(typeof(SubjectInfo)),
                Data = dataPointer,
                SubjectChoice = 1U,
                Subject = new SubjectInfo.SubjectUnion()
                {
                    Pointer = fileInfoPointer
                }
            };
            IntPtr subjectPointer = Marshal.AllocHGlobal(Marshal.SizeOf<SubjectInfo>(subject));
            Marshal.StructureToPtr<SubjectInfo>(subject, subjectPointer, false);
            return subjectPointer;
        }
        /// <summary>
        /// A separate certificate context is created from the raw encoded bytes and passed out
        /// through certContext, so the caller owns it and frees it after signing. The blob-info
        /// block is recorded in allocations; the SignerParams block is returned for FreeStructure.
        /// </summary>
        private static IntPtr CreateSignerCert(
          X509Certificate2 certificate,
          List<IntPtr> allocations,
          out IntPtr certContext)
        {
            byte[] rawCertData = certificate.GetRawCertData();
            IntPtr context = Authenticode.CertCreateCertificateContext(65537, rawCertData, rawCertData.Length);
            if (context == IntPtr.Zero)
                throw new CryptographicException(Messages.p());
            // certContext is assigned only after the context is created, so when creation fails
            // SignFile keeps zero and skips the free.
            certContext = context;
            CertificateBlobInfo blobInfo = new CertificateBlobInfo()
            {
                Size = (uint)Marshal.SizeOf(typeof(CertificateBlobInfo)),
                Data = context,
                Encoding = 2U,
                Store = IntPtr.Zero
            };
            IntPtr blobInfoPointer = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(CertificateBlobInfo)));
            allocations.Add(blobInfoPointer);
            Marshal.StructureToPtr<CertificateBlobInfo>(blobInfo, blobInfoPointer, false);
            SignerParams signerParams = new SignerParams()
            {
                Size = (uint)Marshal.SizeOf(typeof(SignerParams)),
                Version = 2U,
                Subject = new SignerParams.SignerUnion()
                {
                    Value = blobInfoPointer
                },
                Reserved = IntPtr.Zero
            };
            IntPtr signerParamsPointer = Marshal.AllocHGlobal(Marshal.SizeOf<SignerParams>(signerParams));
            Marshal.StructureToPtr<SignerParams>(signerParams, signerParamsPointer, false);
            return signerParamsPointer;
        }
        private static IntPtr CreateSignatureInfo(bool includeDescription, string name, string info, uint hashAlgorithmId, List<IntPtr> allocations)
        {
            SignOptions options = new SignOptions()
            {
                Size = (uint)Marshal.SizeOf(typeof(SignOptions)),
                HashAlgorithmId = hashAlgorithmId,
                AttributeChoice = 0U,
                Attributes = IntPtr.Zero,
                Callback = IntPtr.Zero,
                Context = IntPtr.Zero
            };
            // The description attributes are attached only when both the description and the link
            // are non-empty. AttributeChoice 1 marks Attributes as holding them.
            if (includeDescription && !string.IsNullOrEmpty(name) && !string.IsNullOrEmpty(info))
            {
                IntPtr descriptionPointer = Marshal.StringToHGlobalUni(name);
                IntPtr descriptionUrlPointer = Marshal.StringToHGlobalUni(info);
                allocations.Add(descriptionPointer);
                allocations.Add(descriptionUrlPointer);
                // Both string pointers and this block go into allocations, and only the options
                // block is returned. Commercial is false and Individual is true in every case.
                TimeStampInfo attributes = new TimeStampInfo()
                {
                    Size = (uint)Marshal.SizeOf(typeof(TimeStampInfo)),
                    Commercial = false,
                    Individual = true,
                    Description = descriptionPointer,
                    DescriptionUrl = descriptionUrlPointer
                };
                IntPtr attributesPointer = Marshal.AllocHGlobal(Marshal.SizeOf<TimeStampInfo>(attributes));
                allocations.Add(attributesPointer);
                Marshal.StructureToPtr<TimeStampInfo>(attributes, attributesPointer, false);
                options.AttributeChoice = 1U;
                options.Attributes = attributesPointer;
            }
            IntPtr optionsPointer = Marshal.AllocHGlobal(Marshal.SizeOf<SignOptions>(options));
            Marshal.StructureToPtr<SignOptions>(options, optionsPointer, false);
            return optionsPointer;
        }
        /// <summary>
        /// Uses the same subject structure that was just signed. A non-zero result throws a message
        /// that carries both the code and its GetErrorMessage text.
        /// </summary>
        private static void TimeStamp(IntPtr subjectInfo, string timestampUrl)
        {
            int result = Authenticode.SignerTimeStamp(subjectInfo, timestampUrl, IntPtr.Zero, IntPtr.Zero);
            if (result != 0)
                throw new Exception(string.Format(Messages.Q(), (object)result, (object)Authenticode.GetErrorMessage(result)));
        }

        /// <summary>
        /// Maps a native status to a readable message. Codes not listed produce the format from
        /// Messages.x() filled in with the numeric value.
        /// </summary>
        private static string GetErrorMessage(int hresult) {
            switch (hresult) {
                case AccessDenied:
                    return Messages.W();
                case ErrorSharingViolation:
                    return Messages.R();
                case BadSignature:
                    return Messages.T();
                case NoKey:
                    return Messages.S();
                case Permission:
                    return Messages.s();
                case BadKeyset:
                    return Messages.r();
                case SilentContext:
                    return Messages.U();
                case FileError:
                    return Messages.X();
                case NoKeyProperty:
                    return Messages.t();
                case SubjectFormUnknown:
                    return Messages.w();
                case NoSmartCard:
                    return Messages.V();
                case UnknownCard:
                    return Messages.v();
                case CardCancelledByUser:
                    return Messages.u();
                case ErrorInternetCannotConnect:
                    return Messages.q();
                default:
                    return string.Format(Messages.x(), (object)hresult);
            }
        }

        /// <summary>
        /// flags is 4096 only when appending a signature. timestampFlags is 2 with useRfc3161 and 1
        /// otherwise. An empty URL is passed as null.
        /// </summary>
        private static void SignEx2(
            IntPtr subjectInfo,
            IntPtr signerCert,
            IntPtr signatureInfo,
            IntPtr providerInfo,
            bool appendSignature,
            string timestampAlgorithmOid,
            bool useRfc3161,
            string timestampUrl) {
            IntPtr ppSignContext = IntPtr.Zero;
            int flags = 0;
            if (appendSignature)
                flags = 4096;
            int timestampFlags = 1;
            if (useRfc3161)
                timestampFlags = 2;
            string url = null;
            if (!string.IsNullOrEmpty(timestampUrl))
                url = timestampUrl;
            int result = Authenticode.SignerSignEx2(
                flags,
                subjectInfo,
                signerCert,
                signatureInfo,
                providerInfo,
                timestampFlags,
                timestampAlgorithmOid,
                url,
                IntPtr.Zero,
                IntPtr.Zero,
                out ppSignContext,
                IntPtr.Zero,
                IntPtr.Zero);
            // The signer context is released before the result is checked, so it is freed whether
            // the call succeeded or failed.
            if (ppSignContext != IntPtr.Zero)
                Authenticode.SignerFreeSignerContext(ppSignContext);
            if (result != 0)
                throw new Exception(string.Format(Messages.Y(), (object)result, (object)Authenticode.GetErrorMessage(result)));
        }
        /// <summary>
        /// Signs without a timestamp URL and then timestamps in a second call, only when signing
        /// succeeded and a URL was given. The append flag and the timestamp OID play no part on
        /// this path.
        /// </summary>
        private static void SignEx(IntPtr subjectInfo, IntPtr signerCert, IntPtr signatureInfo, IntPtr providerInfo, string timestampUrl) {
            IntPtr ppSignContext = IntPtr.Zero;
            int result = Authenticode.SignerSignEx(0, subjectInfo, signerCert, signatureInfo, providerInfo, null, IntPtr.Zero, IntPtr.Zero, out ppSignContext);
            if (ppSignContext != IntPtr.Zero)
                Authenticode.SignerFreeSignerContext(ppSignContext);
            if (result == 0 && !string.IsNullOrEmpty(timestampUrl))
                Authenticode.TimeStamp(subjectInfo, timestampUrl);
            if (result != 0)
                throw new Exception(string.Format(Messages.Y(), (object)result, (object)Authenticode.GetErrorMessage(result)));
        }

        /// <summary>
        /// Default sequential layout, so field order must stay as it is for the native side to read
        /// it.
        /// </summary>
        private struct SubjectInfo {
            public uint Size;
            public IntPtr Data;
            public uint SubjectChoice;
            public SubjectInfo.SubjectUnion Subject;

            /// <summary>
            /// Every field sits at offset 0, so Pointer and Value write the same slot; the same
            /// holds for the other two unions below.
            /// </summary>
            [StructLayout(LayoutKind.Explicit)]
            internal struct SubjectUnion {
                [FieldOffset(0)]
                public IntPtr Pointer;
                [FieldOffset(0)]
                public IntPtr Value;
            }
        }

        private struct SignOptions {
            public uint Size;
            public uint HashAlgorithmId;
            public uint AttributeChoice;
            public IntPtr Attributes;
            public IntPtr Callback;
            public IntPtr Context;
        }

        private struct CertificateBlobInfo {
            public uint Size;
            public IntPtr Data;
            public uint Encoding;
            public IntPtr Store;
        }

        /// <summary>
        /// KeyChoice and the KeyName union go together: every builder here sets KeyChoice to 2 and
        /// stores a string pointer in the union.
        /// </summary>
        private struct KeyContainer {
            public uint Size;
            public IntPtr ProviderName;
            public uint ProviderType;
            public uint KeySpec;
            public uint KeyChoice;
            public KeyContainer.KeyUnion KeyName;

            [StructLayout(LayoutKind.Explicit)]
            internal struct KeyUnion {
                [FieldOffset(0)]
                public IntPtr Value;
                [FieldOffset(0)]
                public IntPtr Pointer;
            }
        }

        private struct SignerParams {
            public uint Size;
            public uint Version;
            public SignerParams.SignerUnion Subject;
            public IntPtr Reserved;

            [StructLayout(LayoutKind.Explicit)]
            internal struct SignerUnion {
                [FieldOffset(0)]
                public IntPtr Pointer;
                [FieldOffset(0)]
                public IntPtr Value;
                [FieldOffset(0)]
                public IntPtr Handle;
            }
        }

        private struct CryptProviderInfo {
            public uint Size;
            public IntPtr FileName;
            public IntPtr Reserved;
        }

        private struct KeyCacheEntry {
            public uint Size;
            public uint Flags;
            public IntPtr Handle;
        }

        /// <summary>
        /// Both bool fields use default struct marshalling, which writes each as a 4-byte integer,
        /// and the Size field records that marshalled size.
        /// </summary>
        private struct TimeStampInfo {
            public uint Size;
            public bool Commercial;
            public bool Individual;
            public IntPtr Description;
            public IntPtr DescriptionUrl;
        }
    }
}
