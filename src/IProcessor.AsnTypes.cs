namespace DentalHelperLib
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Security.Cryptography;
    using System.Security.Cryptography.X509Certificates;
    using Microsoft.Win32.SafeHandles;

    // The members of the Authenticode check (IProcessor.6.cs) that the tree names but does not define,
    // written from their callers: the DER node Xsojz7 under the names the check uses, the PKCS#7
    // ContentInfo / SignedData / SignerInfo readers, the certificate and the chain validator.
    public partial class IProcessor : IIProcessor, IDisposable
    {
        /// <summary>
        /// Opens the file for the Authenticode check through the kernel32 CreateFile import.
        /// </summary>
        internal static SafeFileHandle ABH(string fileName, uint desiredAccess, uint shareMode, UIntPtr securityAttributes, uint creationDisposition, uint flagsAndAttributes, IntPtr templateFile)
        {
            return CreateFile(fileName, desiredAccess, shareMode, securityAttributes, creationDisposition, flagsAndAttributes, templateFile);
        }

        private static partial class A
        {
            /// <summary>
            /// The string helper of the ASN.1 code: the same as DecodeString of this class.
            /// </summary>
            internal static string a3(string encoded, int key)
            {
                return DecodeString(encoded, key);
            }

            private static partial class Vtkdtjmxy7
            {
                internal sealed partial class Xsojz7
                {
                    /// <summary>Tag byte.</summary>
                    private byte fFtfWXs5501;

                    /// <summary>Content bytes.</summary>
                    private byte[] wcl;

                    /// <summary>Child nodes of a constructed node.</summary>
                    private ArrayList ku4992;

                    /// <summary>An empty node with the given tag; children are added with Dltlge.</summary>
                    internal Xsojz7(byte tag)
                    {
                        fFtfWXs5501 = tag;
                    }

                    internal Xsojz7(byte tag, byte[] content)
                    {
                        fFtfWXs5501 = tag;
                        wcl = content;
                    }

                    internal int Sgwzzh => Length;

                    internal bool Pzllxvss9(byte[] other) => ValueEquals(other);

                    internal byte[] Uprucrray0 => Value;

                    internal Xsojz7 Dltlge(Xsojz7 child) => AddChild(child);

                    internal byte[] Tnvyrhp() => Encode();
                }

                /// <summary>
                /// OID of a node as text.
                /// </summary>
                internal static class Yjlvgmgvq
                {
                    internal static string Dubud6(Xsojz7 element) => OidConverter.ToOid(element);
                }

                /// <summary>
                /// PKCS#7 structures.
                /// </summary>
                internal static class Saoa2
                {
                    /// <summary>
                    /// ContentInfo: the content type (Agogx) and the [0] content node (Vcetvv).
                    /// </summary>
                    internal sealed class Xmipq8
                    {
                        internal Xmipq8(byte[] data) : this(new Xsojz7(data))
                        {
                        }

                        internal Xmipq8(Xsojz7 node)
                        {
                            Agogx = Yjlvgmgvq.Dubud6(node[0]);
                            Vcetvv = node[1];
                        }

                        internal string Agogx { get; }

                        internal Xsojz7 Vcetvv { get; }
                    }

                    /// <summary>
                    /// SignedData, read from the [0] content node of a ContentInfo.
                    /// </summary>
                    internal sealed class Wxwoqfv
                    {
                        internal Wxwoqfv(Xsojz7 content)
                        {
                            Xsojz7 signedData = content[0];
                            Rurlxf = new Xmipq8(signedData[2]);
                            Uwpfyblk0 = new List<Xxqhvpp6>();
                            Xsojz7 signerInfos = null;
                            for (int i = 3; i < signedData.ChildCount; i++)
                            {
                                Xsojz7 child = signedData[i];
                                if (child.Tag == 0xA0)
                                {
                                    for (int c = 0; c < child.ChildCount; c++)
                                    {
                                        Uwpfyblk0.Add(new Xxqhvpp6(child[c].Encode()));
                                    }
                                }
                                else if (child.Tag == 0x31)
                                {
                                    signerInfos = child;
                                }
                            }
                            Xptainxe9 = new SignerInfo(signerInfos[0]);
                        }

                        /// <summary>The signed content (encapsulated ContentInfo).</summary>
                        internal Xmipq8 Rurlxf { get; }

                        internal List<Xxqhvpp6> Uwpfyblk0 { get; }

                        /// <summary>The first signer.</summary>
                        internal SignerInfo Xptainxe9 { get; }
                    }

                    /// <summary>
                    /// SignerInfo: signed attributes (Aoxnuj), signature (Clbnj), issuer (Blksca) and
                    /// serial number (Wupjjkozm3) of the signer's certificate.
                    /// </summary>
                    internal sealed class SignerInfo
                    {
                        internal SignerInfo(Xsojz7 node)
                        {
                            Xsojz7 issuerAndSerial = node[1];
                            Blksca = new X500DistinguishedName(issuerAndSerial[0].Encode()).Name;
                            Wupjjkozm3 = issuerAndSerial[1].Value;
                            Aoxnuj = new ArrayList();
                            for (int i = 3; i < node.ChildCount; i++)
                            {
                                Xsojz7 child = node[i];
                                if (child.Tag == 0xA0)
                                {
                                    for (int c = 0; c < child.ChildCount; c++)
                                    {
                                        Aoxnuj.Add(child[c]);
                                    }
                                }
                                else if (child.Tag == 0x04 && Clbnj == null)
                                {
                                    Clbnj = child.Value;
                                }
                            }
                        }

                        internal ArrayList Aoxnuj { get; }

                        internal byte[] Clbnj { get; }

                        internal string Blksca { get; }

                        internal byte[] Wupjjkozm3 { get; }
                    }
                }

                /// <summary>
                /// A certificate: subject (Apywhh), issuer (Dbyeejp9), serial number (Kbithqdm), SHA-1
                /// hash (Zces2) and RSA public key (Zuctpgy8).
                /// </summary>
                internal partial class Xxqhvpp6
                {
                    private readonly X509Certificate2 _certificate;

                    internal Xxqhvpp6(byte[] rawData)
                    {
                        _certificate = new X509Certificate2(rawData);
                    }

                    internal X509Certificate2 Certificate => _certificate;

                    internal string Apywhh => _certificate.Subject;

                    internal string Dbyeejp9 => _certificate.Issuer;

                    internal byte[] Kbithqdm => _certificate.GetSerialNumber();

                    internal byte[] Zces2 => _certificate.GetCertHash();

                    internal RSA Zuctpgy8 => _fLkP63 ??= _certificate.PublicKey.Key as RSA;
                }

                /// <summary>
                /// Validates a certificate's chain with the system's default chain policy.
                /// </summary>
                internal sealed class Vvmiunmzr2
                {
                    private X509Chain _chain;

                    internal void Kbuzslrwc1()
                    {
                        _chain?.Reset();
                        _chain = new X509Chain();
                    }

                    internal void Ebcws9(List<Xxqhvpp6> certificates)
                    {
                        foreach (var certificate in certificates)
                        {
                            _chain.ChainPolicy.ExtraStore.Add(certificate.Certificate);
                        }
                    }

                    internal bool Xobuca9(Xxqhvpp6 certificate)
                    {
                        return _chain.Build(certificate.Certificate);
                    }
                }
            }
        }
    }
}
