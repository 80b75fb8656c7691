/*
 * Keeps three groups of state for the processor. The first saves and restores the selected printer
 * and material presets of the shared PrinterPresetLibrary. The second decides, for each tooth
 * part, whether the treatment-plan options of an interactive session rule that part out, and
 * caches answers per tooth and part type while the cache dictionaries exist. The third is a nested
 * static helper that hashes a PE image, pulls out its strong-name signature and checks it against
 * an RSA public-key blob, queueing background work when the check fails.
 * RestoreSelectedPrinterPreset reads the tuple that BackupSelectedPrinterPreset stores, so the
 * backup must run first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Windows;
using DentalBaseDotNet;
using DentalConfig;
using DentalData;
using DentalHelperLib;

namespace DentalHelperLib
{
    public partial class IProcessor : IIProcessor, IDisposable
    {
        /// <summary>
        /// Static, so one counter is shared by every IProcessor in the process.
        /// </summary>
        private static int g_IProcessorInstanceCounter = 0;


        /// <summary>
        /// Evaluated once when the type initializes, using an ordinal substring test on the whole
        /// command line, so the switch counts wherever it appears.
        /// </summary>
        private static readonly bool debug_IProcessorInstances = System.Environment.CommandLine.Contains("/DebugIProcessorInstances");

        #region printer presets

        /// <summary>
        /// Stores the selected printer and material preset names (empty string when nothing is
        /// selected) plus the active material preset object, or null. Only the first call takes
        /// effect: once a backup exists, later calls return without overwriting it.
        /// </summary>
        public void BackupSelectedPrinterPreset()
        {
            if (_printerPresetBackup != null)
                return;

            PrinterPresetLibrary library = PrinterPresetLibrary.SingleInstance;
            string printerPresetName = library.SelectedPrinterPreset is not null ? library.SelectedPrinterPreset.Name : string.Empty;
            string materialPresetName = library.SelectedMaterialPreset is not null ? library.SelectedMaterialPreset.Name : string.Empty;
            DentalData.PrinterPresetXML.MaterialPreset materialPreset = library.ActiveMaterialPreset is not null ? (DentalData.PrinterPresetXML.MaterialPreset)library.ActiveMaterialPreset.Clone() : null;

            _printerPresetBackup = new Tuple<string, string, DentalData.PrinterPresetXML.MaterialPreset>(printerPresetName, materialPresetName, materialPreset);
        }

        /// <summary>
        /// Requires a prior BackupSelectedPrinterPreset, because the backup tuple is dereferenced
        /// without a null check. Presets are matched by name, ignoring case. If the printer preset
        /// or its material preset can no longer be found, the selection is cleared by passing
        /// nulls.
        /// </summary>
        public void RestoreSelectedPrinterPreset()
        {
            PrinterPresetLibrary library = PrinterPresetLibrary.SingleInstance;
            string printerPresetBackupName = _printerPresetBackup.Item1;
            string materialPresetBackupName = _printerPresetBackup.Item2;

            // An empty backed-up name matches only a preset whose name is also empty, so a backup
            // taken with no selection normally ends in the cleared-selection path.
            DentalData.PrinterPresetXML.PrinterPreset printerPreset = library.ActivePrinterPresets.FirstOrDefault(e => e.Name.Equals(printerPresetBackupName, StringComparison.InvariantCultureIgnoreCase));
            if (printerPreset is not null)
            {
                DentalData.PrinterPresetXML.MaterialPreset materialPreset = printerPreset.MaterialParameterPresets.FirstOrDefault(e => e.Name.Equals(materialPresetBackupName, StringComparison.InvariantCultureIgnoreCase));
                if (materialPreset is not null)
                {
                    library.UpdatePresetsAndSetActivePreset(printerPreset, materialPreset);
                    // Runs after UpdatePresetsAndSetActivePreset, so the saved material object
                    // replaces whatever that call made active.
                    library.ActiveMaterialPreset = _printerPresetBackup.Item3;
                    return;
                }
            }

            library.UpdatePresetsAndSetActivePreset(null, null);
        }

        #endregion

        #region treatment plan option interactive session

        /// <summary>
        /// Wraps the virtual filter with a cache keyed first by tooth and then by part type. A null
        /// part returns null and is never cached. Each dictionary is locked only around reads and
        /// writes, and the filter itself runs outside the lock. Two threads that miss at the same
        /// time may therefore both compute, and the second write wins. Without caches (fields
        /// null), every call goes straight to the filter.
        /// </summary>
        private bool? TreatmentPlanOptionInteractiveSessionShallFilterOnToothPartPossiblyWithReadingCacheIfExists(Tooth t, ToothPart tp, bool isInputPart)
        {
            if (tp is null)
                return null;

            ToothPartType partType = tp.PartType;
            // Input parts and modified parts keep separate caches, because the same tooth and part
            // type can yield different answers depending on isInputPart.
            Dictionary<Tooth, Dictionary<ToothPartType, bool?>> cache = isInputPart ? _TreatmentPlanOptionInteractiveSessionStoreResultsInCache_InputParts : _TreatmentPlanOptionInteractiveSessionStoreResultsInCache_ModifiedParts;

            if (cache != null)
            {
                lock (cache)
                {
                    // TryGetValue tells a missing entry apart from a cached null, so null answers
                    // are served from the cache too.
                    if (cache.TryGetValue(t, out Dictionary<ToothPartType, bool?> partResults) && partResults.TryGetValue(partType, out bool? cachedResult))
                        return cachedResult;
                }
            }

            bool? result = TreatmentPlanOptionInteractiveSessionShallFilterOnToothPart(t, tp, isInputPart);

            if (cache != null)
            {
                lock (cache)
                {
                    // The inner dictionary for a tooth is created on first use, inside the lock,
                    // so concurrent writers cannot each create their own.
                    if (!cache.TryGetValue(t, out Dictionary<ToothPartType, bool?> partResults))
                    {
                        partResults = new Dictionary<ToothPartType, bool?>();
                        cache[t] = partResults;
                    }
                    partResults[partType] = result;
                }
            }

            return result;
        }

        /// <summary>
        /// Checks the rules in order and returns at the first match. A matching rule returns false.
        /// The method returns null when no rule matches, the part is null, the tooth has no jaw or
        /// options, or the global focus-mode setting is off. The body shown here never returns
        /// true.
        /// </summary>
        public virtual bool? TreatmentPlanOptionInteractiveSessionShallFilterOnToothPart(Tooth t, ToothPart tp, bool isInputPart)
        {
            if (tp is null)
                return null;

            TreatmentPlanOptions options = t?.Jaw?.TreatmentPlanOptions;
            if (options is null)
                return null;

            // A missing setting counts as enabled, so only an explicit false skips all rules.
            if (!DentalData.Config.ApplicationSettings.GroupSelectorSupportTreatmentOptionFocusMode.GetValueOrDefault(true))
                return null;

            ICollection<int> toothNumbersExcluded = options.ToothNumbersExcluded;
            // Applies only when the part has at least one tooth and every one of its tooth numbers
            // is excluded. Example: with excluded {11, 12}, a part on teeth 11 and 12 returns
            // false, while a part on 12 and 13 goes on to the next rules.
            if (toothNumbersExcluded != null && toothNumbersExcluded.Count > 0 && tp.Teeth.Count > 0 && tp.Teeth.All(x => toothNumbersExcluded.Contains(x.ToothNumber)))
                return false;

            ToothPartType partType = tp.PartType;

            // Applies only when ortho plans are explicitly excluded; null means no restriction.
            if (options.InteractiveSessionIncludeOrthoPlans.HasValue && !options.InteractiveSessionIncludeOrthoPlans.Value)
            {
                if (ToothPartTypeCollection.OrthoParts.Contains(partType) || ToothPartTypeCollection.OrthoPlanRestorativeToothModels.Contains(partType) || ToothPartTypeCollection.OrthoPartsForAnOrthoRestorativePlan.Contains(partType))
                {
                    // The only ortho-related part that survives is OrthoInitialToothModel, and
                    // only when the initial situation is explicitly included. Example: with the
                    // initial situation unset, even OrthoInitialToothModel returns false.
                    if (!options.InteractiveSessionIncludeInitialSituation.GetValueOrDefault(false) || partType != ToothPartType.OrthoInitialToothModel)
                        return false;
                }
            }

            // When the initial situation is explicitly excluded and this tooth has an
            // InitialSituation part, every non-ortho part type on the tooth is rejected, not just
            // the initial-situation part.
            if (options.InteractiveSessionIncludeInitialSituation.HasValue && !options.InteractiveSessionIncludeInitialSituation.Value
                && t[ToothPartType.InitialSituation] is not null
                && !ToothPartTypeCollection.OrthoParts.Contains(partType)
                && !ToothPartTypeCollection.OrthoPlanRestorativeToothModels.Contains(partType)
                && !ToothPartTypeCollection.OrthoPartsForAnOrthoRestorativePlan.Contains(partType))
                return false;

            // Restorations default to included; only an explicit false drops these reconstruction
            // parts.
            if (!options.InteractiveSessionIncludeRestorations.GetValueOrDefault(true) && ToothPartTypeCollection.ReconstructionPartsToIgnoreWhenFullyFocussingOnOrthoPlan.Contains(partType))
                return false;

            // Switching off restorations also switches off veneers. The part must be both a
            // virtual preparation (or base segmentation part) and in the veneer set to be
            // rejected.
            if (!options.InteractiveSessionIncludeVeneer.GetValueOrDefault(true) || !options.InteractiveSessionIncludeRestorations.GetValueOrDefault(true))
            {
                if ((ToothPartTypeCollection.VirtualPreparations.Contains(partType) || ToothPartTypeCollection.VirtualPreparationBaseSegmentationParts.Contains(partType))
                    && ToothPartTypeCollection.VirtualPreparationOrBasePartsForVeneers.Contains(partType))
                    return false;
            }

            // The same two-set test as for veneers, applied to the crown set.
            if (!options.InteractiveSessionIncludeCrown.GetValueOrDefault(true) || !options.InteractiveSessionIncludeRestorations.GetValueOrDefault(true))
            {
                if ((ToothPartTypeCollection.VirtualPreparations.Contains(partType) || ToothPartTypeCollection.VirtualPreparationBaseSegmentationParts.Contains(partType))
                    && ToothPartTypeCollection.VirtualPreparationOrBasePartsForCrowns.Contains(partType))
                    return false;
            }

            return null;
        }

        /// <summary>
        /// Creates either cache only if it is missing, so existing entries survive. Then it calls
        /// GetPartForInput and GetPartToModify for every applicable tooth, discarding the results;
        /// the calls are made for their side effects.
        /// </summary>
        protected virtual void TreatmentPlanOptionInteractiveSessionStoreResultsInCache()
        {
            if (_TreatmentPlanOptionInteractiveSessionStoreResultsInCache_InputParts == null)
                _TreatmentPlanOptionInteractiveSessionStoreResultsInCache_InputParts = new Dictionary<Tooth, Dictionary<ToothPartType, bool?>>();

            if (_TreatmentPlanOptionInteractiveSessionStoreResultsInCache_ModifiedParts == null)
                _TreatmentPlanOptionInteractiveSessionStoreResultsInCache_ModifiedParts = new Dictionary<Tooth, Dictionary<ToothPartType, bool?>>();

            foreach (Tooth tooth in ApplicableTeeth)
            {
                GetPartForInput(tooth);
                GetPartToModify(tooth);
            }
        }

        #endregion

        #region statics


        /// <summary>
        /// Static, so one set of assemblies is shared by all instances.
        /// </summary>
        private static HashSet<System.Reflection.Assembly> _procasms = new HashSet<System.Reflection.Assembly>();

        #endregion

        #region static methods

        /// <summary>
        /// Volatile, so reads from any thread see the latest write. A separate check followed by a
        /// set is still not atomic.
        /// </summary>
        private static volatile bool _FullGarbageCollectorCleanupInvokeRunning = false;

        /// <summary>
        /// Static helper for strong-name checking. VerifyFile is the entry point. VerifySignature
        /// parses the key and checks the RSA signature, ComputeImageHash hashes the PE image, and
        /// the remaining methods support these.
        /// </summary>
        private static class AssemblySignatureCheck
        {
            #region interop_data
            /// <summary>
            /// Each section header is 40 bytes, with VirtualSize at +8, VirtualAddress at +12 and
            /// PointerToRawData at +20. The first section whose virtual range holds the RVA maps
            /// it; if none does, the result is 0. Example: a section at virtual 0x2000 with size
            /// 0x1000 and raw offset 0x400 maps RVA 0x2010 to file offset 0x410.
            /// </summary>
            private static uint RvaToFileOffset(uint rva, int sectionCount, byte[] sectionHeaders) { for (int i = 0; i < sectionCount; i++) { uint rawDataPointer = System.BitConverter.ToUInt32(sectionHeaders, i * 40 + 20); uint virtualAddress = System.BitConverter.ToUInt32(sectionHeaders, i * 40 + 12); int virtualSize = (int)System.BitConverter.ToUInt32(sectionHeaders, i * 40 + 8); if (virtualAddress <= rva && (long)(ulong)rva < (long)(ulong)virtualAddress + virtualSize) return rawDataPointer + rva - virtualAddress; } return 0; }

            /// <summary>
            /// Resizes the buffer to newSize and reads the added tail from the stream's current
            /// position. Shrinking or equal sizes read nothing. A short read returns null.
            /// </summary>
            private static byte[] GrowAndRead(System.IO.Stream stream, byte[] buffer, int newSize) { int oldSize = buffer.Length; System.Array.Resize(ref buffer, newSize); if (newSize <= oldSize) return buffer; int missing = newSize - oldSize; if (stream.Read(buffer, oldSize, missing) != missing) return null; return buffer; }


            /// <summary>
            /// Accepts an image that starts with an MZ header (its 32-bit value at offset 60
            /// locates the PE signature) or directly with the PE signature. It reads the file
            /// header and uses SizeOfOptionalHeader to read the full optional header. Magic 0x20b
            /// shifts later offsets by 16 bytes, and 0x107 skips the data directories. The checksum
            /// and the certificate-table entry are zeroed, and the strong-name blob, located
            /// through the CLR header (directory index 14), is left out of the SHA-1. That blob is
            /// returned reversed through the out parameter.
            /// </summary>
            private static byte[] ComputeImageHash(System.IO.Stream stream, out byte[] signature) { signature = null; int dosHeaderSize = 64; byte[] dosHeader = new byte[dosHeaderSize]; int peHeaderOffset = 0; int bytesRead = stream.Read(dosHeader, 0, dosHeaderSize); if (bytesRead == dosHeaderSize && dosHeader[0] == 77 && dosHeader[1] == 90) { peHeaderOffset = System.BitConverter.ToInt32(dosHeader, 60); if (peHeaderOffset < dosHeaderSize) return null; dosHeader = GrowAndRead(stream, dosHeader, peHeaderOffset); if (dosHeader == null) return null; } else if (bytesRead >= 4 && dosHeader[0] == 80 && dosHeader[1] == 69 && dosHeader[2] == 0 && dosHeader[3] == 0) { stream.Position = 0; dosHeader = new byte[0]; } else return null; int signatureSize = 4; int fileHeaderSize = 20; int minOptionalHeaderSize = 2; int fileHeaderOffset = signatureSize; int optionalHeaderOffset = signatureSize + fileHeaderSize; int optionalHeaderSize = minOptionalHeaderSize; int headerSize = optionalHeaderOffset + optionalHeaderSize; byte[] headers = new byte[headerSize]; if (stream.Read(headers, 0, headerSize) != headerSize || headers[0] != 80 || headers[1] != 69 || headers[2] != 0 || headers[3] != 0) return null; optionalHeaderSize = System.BitConverter.ToUInt16(headers, fileHeaderOffset + 16); if (optionalHeaderSize < minOptionalHeaderSize) return null; int fullHeaderSize = optionalHeaderOffset + optionalHeaderSize; if (fullHeaderSize < optionalHeaderOffset) return null; headers = GrowAndRead(stream, headers, fullHeaderSize); if (headers == null) return null; uint magic = System.BitConverter.ToUInt16(headers, optionalHeaderOffset); int pe32PlusShift = 0; bool isRomImage = false; if (magic != 0x10b) { if (magic == 0x20b) pe32PlusShift = 16; else if (magic == 0x107) isRomImage = true; else return null; } uint dataDirectoryCount = 0; if (!isRomImage) { if (optionalHeaderSize >= optionalHeaderOffset + 92 + pe32PlusShift + 4) dataDirectoryCount = System.BitConverter.ToUInt32(headers, optionalHeaderOffset + 92 + pe32PlusShift); for (int checksumIndex = 64; checksumIndex < optionalHeaderSize && checksumIndex < 68; checksumIndex++) headers[optionalHeaderOffset + checksumIndex] = 0; for (int certificateIndex = 128 + pe32PlusShift; certificateIndex < optionalHeaderSize && certificateIndex < 128 + pe32PlusShift + 8; certificateIndex++) headers[optionalHeaderOffset + certificateIndex] = 0; } int sectionHeaderSize = 40; int sectionCount = System.BitConverter.ToUInt16(headers, fileHeaderOffset + 2); byte[] sectionHeaders = new byte[sectionCount * sectionHeaderSize]; if (stream.Read(sectionHeaders, 0, sectionHeaders.Length) != sectionHeaders.Length) return null; uint signatureOffset = 0; uint signatureLength = 0; if (15 < dataDirectoryCount && optionalHeaderSize >= 208 + pe32PlusShift + 8) { uint clrHeaderOffset = RvaToFileOffset(System.BitConverter.ToUInt32(headers, optionalHeaderOffset + 208 + pe32PlusShift), sectionCount, sectionHeaders); int clrHeaderSize = System.BitConverter.ToInt32(headers, optionalHeaderOffset + 208 + 4 + pe32PlusShift); byte[] clrHeader = new byte[clrHeaderSize]; stream.Position = clrHeaderOffset; if (stream.Read(clrHeader, 0, clrHeaderSize) != clrHeaderSize) return null; signatureOffset = RvaToFileOffset(System.BitConverter.ToUInt32(clrHeader, 32), sectionCount, sectionHeaders); signatureLength = System.BitConverter.ToUInt32(clrHeader, 36); } byte[] strongNameSignature = null; using (System.Security.Cryptography.SHA1 sha1 = System.Security.Cryptography.SHA1.Create()) { using (System.Security.Cryptography.CryptoStream hashStream = new System.Security.Cryptography.CryptoStream(System.IO.Stream.Null, sha1, System.Security.Cryptography.CryptoStreamMode.Write)) { hashStream.Write(dosHeader, 0, dosHeader.Length); hashStream.Write(headers, 0, headers.Length); hashStream.Write(sectionHeaders, 0, sectionHeaders.Length); for (int section = 0; section < sectionCount; section++) { uint sectionOffset = System.BitConverter.ToUInt32(sectionHeaders, section * sectionHeaderSize + 20); int sectionSize = System.BitConverter.ToInt32(sectionHeaders, section * sectionHeaderSize + 16); byte[] sectionData = new byte[sectionSize]; stream.Position = sectionOffset; if (stream.Read(sectionData, 0, sectionSize) != sectionSize) return null; if (sectionOffset <= signatureOffset && signatureOffset < sectionOffset + (uint)sectionSize) { int signatureStart = (int)(signatureOffset - sectionOffset); if (signatureStart > 0) hashStream.Write(sectionData, 0, signatureStart); strongNameSignature = new byte[(int)signatureLength]; System.Buffer.BlockCopy(sectionData, signatureStart, strongNameSignature, 0, (int)signatureLength); System.Array.Reverse(strongNameSignature); int signatureEnd = (int)(signatureStart + (long)(ulong)signatureLength); int remaining = sectionSize - signatureEnd; if (remaining > 0) hashStream.Write(sectionData, signatureEnd, remaining); } else { hashStream.Write(sectionData, 0, sectionSize); } } } signature = strongNameSignature; return sha1.Hash; } }


            /// <summary>
            /// Returns false for a blank or missing path, and when any exception occurs. The key
            /// blob chosen by useEmbeddedKey is base64-decoded and passed to VerifySignature.
            /// Whenever the result is not true, the finally block queues OnVerificationFailed on
            /// the thread pool, so the caller gets false at once and the failure handling runs
            /// separately.
            /// </summary>
            internal static bool VerifyFile(string path, bool useEmbeddedKey) { bool verified = false; try { if (string.IsNullOrWhiteSpace(path) || !System.IO.File.Exists(path)) return false; byte[] publicKeyBlob = null; if (useEmbeddedKey)
                    publicKeyBlob = System.Convert.FromBase64String(DecodeString("", 4756)); else publicKeyBlob = System.Convert.FromBase64String(DecodeString("/wAZAQ4BKAEDAScBCQElARoB5wD2APgABgH2APYA9gAIAfYA9gD2APgACgH2APYA9gD2APcAHAH+APYA9gD2APYAIAH2APYA9wAIAQoB5QD6AC0B9gD2AAYB9gD2APYA+gD2APYABgH2APcA6wAlAegA6AAeAS8BKgELARoB5QAhASoB+AArASQB5wD2APsAFgEvASoBCgEYAeUA7ADsAOAABwEpASsB/QAJASYB7gAFASIBAAEIASoBDgEAASEB5wAuASUBGAEWASwB/wD/APsACAEcASIB+AD8ACoB+wAjAecABQHuAAsBIwHrACkBDgHpAAkB+wAiASQB7gAiAeQA5QD9AOwAIAHtAC0BCAEbAfsA+QAaARgBCwEAAf4AHwH3ACwBAAHkABsB6wDkAC0B5gAYAQYB+AAXAfYA+wAIASQBIwH2AA8BBQEJAfoACQEKAQoBCwH5AC4BAwEnASIB6QAcARcBKwH/ACwBGgEHAfsAHQH9APkACQEFAQkB/AABAR0BLQEvARcB6wD6ACEB/gACAfsA7gANAfwAHQEXAf4ABwEcARsBCQEHAQMBAwElAR8BAAEiAfkAJQEcAfIA8gAbAQoBIgEeASoBKgEvARsB", 181)); verified = VerifySignature(path, publicKeyBlob); if (verified) return true; } catch { } finally { if (!verified) { try { System.Threading.ThreadPool.QueueUserWorkItem((xx) => { OnVerificationFailed(path); }); } catch { } } } return verified; }

            /// <summary>
            /// Looks among loaded assemblies for one whose name matches a decoded string. From that
            /// assembly it takes a type, sets a public static property (or, failing that, a field)
            /// to true, and queues a delayed call to a public static method taking an Exception and
            /// a bool. The exception is built from a decoded message with the path appended.
            /// Whether or not that assembly exists, it also queues a delayed call, after
            /// exitDelayMilliseconds, to a System.Environment method taking an int, passing
            /// exitCode. All exceptions are swallowed.
            /// </summary>
            private static void OnVerificationFailed(string path) { try { string failedPath = path; int reportDelayMilliseconds = 70985; int exitDelayMilliseconds = 195265; int exitCode = -6242; foreach (System.Reflection.Assembly assembly in System.AppDomain.CurrentDomain.GetAssemblies()) { try { if (assembly.GetName().Name == DecodeString("", 15994)) { System.Type reporterType = assembly.GetType(DecodeString("", 13252)); if (reporterType != null) { try { System.Reflection.PropertyInfo flagProperty = reporterType.GetProperty(DecodeString("", 5030), System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public); if (flagProperty != null) flagProperty.SetValue(null, true); else { System.Reflection.FieldInfo flagField = reporterType.GetField(DecodeString("", 11873), System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public); if (flagField != null) flagField.SetValue(null, true); } } catch { } try { System.Reflection.MethodInfo reportMethod = reporterType.GetMethod(DecodeString("", 4887), System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public, null, new System.Type[] { typeof(Exception), typeof(bool) }, null); if (reportMethod != null) { var reportedPath = failedPath; string message = DecodeString("", 27983); message += reportedPath; string exceptionTypeName = DecodeString("", 32034); System.Threading.ThreadPool.QueueUserWorkItem((xx) => { typeof(System.Threading.Thread).GetMethod(DecodeString("", 32566), new System.Type[] { typeof(int) }).Invoke(System.Threading.Thread.CurrentThread, new object[] { reportDelayMilliseconds }); object exception = typeof(System.Environment).Assembly.CreateInstance(exceptionTypeName, false, System.Reflection.BindingFlags.Default, null, new object[] { message }, null, null); reportMethod.Invoke(null, new object[] { exception, false }); }); } } catch { } } } } catch { } } System.Threading.ThreadPool.QueueUserWorkItem((xx) => { typeof(System.Threading.Thread).GetMethod(DecodeString("", 12384), new System.Type[] { typeof(int) }).Invoke(System.Threading.Thread.CurrentThread, new object[] { exitDelayMilliseconds }); typeof(System.Environment).GetMethod(DecodeString("", 29612), new System.Type[] { typeof(int) }).Invoke(System.Threading.Thread.CurrentThread, new object[] { exitCode }); }); } catch { } }

            /// <summary>
            /// The key blob must be exactly 160 bytes: a 12-byte prefix, then a header checked for
            /// type 0x06, version 0x02 and the magic value, then bit length, exponent and modulus,
            /// all little-endian. These are reversed into the big-endian RSAParameters. Example: a
            /// 1024-bit key gives a 128-byte modulus, and 12 + 20 + 128 = 160. The file is read
            /// whole into memory before hashing. After the signature check, the first hash byte is
            /// inverted and the signature must then fail, so a check that accepts any input does
            /// not yield true.
            /// </summary>
            private static bool VerifySignature(string path, byte[] publicKeyBlob) { byte[] keyBlob = publicKeyBlob; try { byte[] blob = keyBlob; if (blob == null || blob.Length != 160) { return false; } byte[] publicKeyToken; using (System.Security.Cryptography.SHA1 sha1 = System.Security.Cryptography.SHA1.Create()) { var blobHash = sha1.ComputeHash(blob); publicKeyToken = new byte[8]; System.Buffer.BlockCopy(blobHash, blobHash.Length - 8, publicKeyToken, 0, 8); System.Array.Reverse(publicKeyToken, 0, 8); } bool verified = false; try { System.IO.MemoryStream memoryStream = null; using (System.IO.FileStream fileStream = System.IO.File.Open(path, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.ReadWrite)) { byte[] fileBytes = new byte[new System.IO.FileInfo(path).Length]; fileStream.Read(fileBytes, 0, fileBytes.Length); memoryStream = new System.IO.MemoryStream(fileBytes); } using (memoryStream) { byte[] signature = null; byte[] imageHash = AssemblySignatureCheck.ComputeImageHash(memoryStream, out signature); if (imageHash == null || imageHash.Length != 20 || signature == null || signature.Length < 100) { return false; } try { System.Security.Cryptography.RSA rsa = System.Security.Cryptography.RSA.Create(); byte[] keyData = blob; int headerOffset = 12; if (keyData == null) { return false; } if (headerOffset >= keyData.Length) { return false; } try { if (keyData[headerOffset] != 0x06 || keyData[headerOffset + 1] != 0x02 || keyData[headerOffset + 2] != 0x00 || keyData[headerOffset + 3] != 0x00 || System.BitConverter.ToUInt32(keyData, headerOffset + 8) != 0x31415352) { return false; } int bitLength = System.BitConverter.ToInt32(keyData, headerOffset + 12); System.Security.Cryptography.RSAParameters parameters = new System.Security.Cryptography.RSAParameters(); parameters.Exponent = new byte[3]; parameters.Exponent[0] = keyData[headerOffset + 18]; parameters.Exponent[1] = keyData[headerOffset + 17]; parameters.Exponent[2] = keyData[headerOffset + 16]; int modulusOffset = headerOffset + 20; int modulusLength = bitLength >> 3; parameters.Modulus = new byte[modulusLength]; System.Buffer.BlockCopy(keyData, modulusOffset, parameters.Modulus, 0, modulusLength); System.Array.Reverse(parameters.Modulus); rsa.ImportParameters(parameters); } catch { return false; } System.Security.Cryptography.RSAPKCS1SignatureDeformatter rsaFormatter = new System.Security.Cryptography.RSAPKCS1SignatureDeformatter(rsa); rsaFormatter.SetHashAlgorithm(DecodeString("", 28766)); verified = (bool)typeof(System.Security.Cryptography.RSAPKCS1SignatureDeformatter).GetMethod(DecodeString("", 3339), System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public, null, new System.Type[] { typeof(byte[]), typeof(byte[]) }, null).Invoke(rsaFormatter, new object[] { imageHash, signature }); imageHash[0] = (byte)~imageHash[0]; verified &= !(bool)typeof(System.Security.Cryptography.RSAPKCS1SignatureDeformatter).GetMethod(DecodeString("", 22391), System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public, null, new System.Type[] { typeof(byte[]), typeof(byte[]) }, null).Invoke(rsaFormatter, new object[] { imageHash, signature }); } catch { return false; } } } catch { } return verified; } catch { return false; } }

            /// <summary>
            /// Reads the base64 bytes as little-endian UTF-16 units and subtracts shift from each,
            /// modulo 65536, stepping a linear congruential state alongside. Example: unit 68 with
            /// shift 3 gives 65. The result is returned with its fixed start and end markers
            /// removed, or null if either marker is missing.
            /// </summary>
            private static string DecodeString(string encoded, int shift) { var offset = (int)-shift; byte[] bytes = System.Convert.FromBase64String(encoded); char[] encodedChars = new char[bytes.Length / 2]; for (int i = 0; i < encodedChars.Length; i++) { encodedChars[i] = (char)(bytes[i * 2] | (ushort)(bytes[i * 2 + 1] << 8)); } char[] decodedChars = new char[encodedChars.Length]; int state = 1312982998; for (int i = 0; i < encodedChars.Length; i++) { decodedChars[i] = System.Convert.ToChar((System.Convert.ToInt32(encodedChars[i]) + offset + 65535 + 1) % 65536 ^ (ushort)(65536 & state)); state = state * 1103515245 + 12345 & int.MaxValue; } string decoded = new string(decodedChars); if (!decoded.StartsWith("JdYsNrTpe2") || !decoded.EndsWith("fUmiuuzf")) { return null; } return decoded.Substring("JdYsNrTpe2".Length, decoded.Length - "JdYsNrTpe2".Length - "fUmiuuzf".Length); }

            #endregion
        }

        #region static members

        /// <summary>
        /// Windows hang detection is only avoided when explicitly chosen in the application settings
        /// </summary>
        private static bool ProcessorAvoidWindowsHangDetection = DentalData.Config.ApplicationSettings.ProcessorAvoidWindowsHangDetection && (System.Environment.CommandLine.Contains("ProcessorAvoidWindowsHangDetection") || !System.Diagnostics.Debugger.IsAttached);  // and only when not running under the debugger, unless forced by the command line

        /// <summary>
        /// Read once at type initialization, so attaching a debugger later does not change it.
        /// </summary>
        private static bool DebugAllowRunCodeWithoutNativeExceptionHandling = System.Diagnostics.Debugger.IsAttached && !System.Environment.CommandLine.Contains("/DebugExceptionHandling");  // debug switch /DebugExceptionHandling

        /// <summary>
        /// Each thread gets its own copy starting at 0; the initializer does not reset it on other
        /// threads.
        /// </summary>
        [ThreadStatic]
        private static int _TryRunFunctionAvoidWindowsHangDetection = 0;
        #endregion

        #endregion
    }
}
