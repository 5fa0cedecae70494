using Microsoft.Extensions.Logging;
using pii_wrapper;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using TaskMining.Common;
using TaskMining.Common.Extensions;
using UiPath.ProcessDiscovery.Queue.Interfaces;
using UiPath.ProcessDiscovery.Queue.Interfaces.Enums;
using UiPath.ProcessDiscovery.Queue.Processors.Common;

namespace TaskMining.Queue.CyvoNix
{
    public class PiiProcessor : ProcessorBase
    {
        /// <summary>
        /// Set only by a successful DoInit; stays null when init throws.
        /// </summary>
        private Pii_Predictor _predictor;
        private readonly HashAlgorithm _algorithm = SHA256.Create();

        protected override Result DoInit()
        {
            try
            {
                Logger.LogInformation("Try to use the UiPath PII module");
                // init is called before getInstance; an exception from either is logged and
                // returned as a failed Result instead of being thrown.
                Pii_Predictor.init();
                _predictor = Pii_Predictor.getInstance();
                Logger.LogInformation("Using UiPath PII module");

                return Result.Success();
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, "PII processor failed to initialize.");
                return Result.Failure("PII processor failed to initialize.");
            }
        }

        protected override async Task<Result<ProcessingOutput>> DoProcess(IProcessingContext context, CancellationToken cancellation)
        {
            void LogError(string error, Exception ex) => Logger.LogResultError($"Failed to obfuscate screenshot '{context.InputImageId}'", error, ex);

            try
            {
                var outputBuilder = ProcessingOutput.Builder.Create();

                var uipOcrFileHandle = context.GetInputFile(KnownFiles.UipOcrJson);
                // The temp file is created before the OCR input is checked, so it exists even when
                // the step fails for a missing file.
                var uipOcrHashedFileHandle = context.CreateTempFile();
                if (uipOcrFileHandle == null)
                {
                    return Result.Failure($"Unable to find OCR file {context.InputImageId}.{KnownFiles.UipOcrJson}").ConvertFailure<ProcessingOutput>();
                }

                // piiData is set only when hashing succeeds, which is why it is read only inside
                // the success branch.
                var result = await HashUipOcrData(uipOcrFileHandle, uipOcrHashedFileHandle, out var piiData);
                if (result.IsSuccess)
                {
                    outputBuilder.AttachFile(KnownFiles.UipOcrJson, uipOcrHashedFileHandle);
                    var obfuscatedImageFileHandle = context.CreateTempFile();
                    // The image result does not change the step result: on failure the masked
                    // image is not attached, but the hashed OCR file still is and the step
                    // succeeds.
                    ObfuscateInputImage(context.InputImage, obfuscatedImageFileHandle, piiData)
                        .IfSuccess(() => outputBuilder.AttachFile(KnownFiles.ObfuscatedImage, obfuscatedImageFileHandle))
                        .IfFailure(LogError);

                    return Result.Success(outputBuilder.Build());
                }

                return result.ConvertFailure<ProcessingOutput>();
            }
            catch (Exception ex)
            {
                return Result.Failure<ProcessingOutput>("PII processor failed to process.", ex);
            }
        }

        /// <summary>
        /// Runs synchronously and returns its outcome as a Task; the out parameter carries the PII
        /// boxes to the image step, which an async method could not declare.
        /// </summary>
        private Task<Result> HashUipOcrData(IFileStreamHandle uipOcrFileHandle,
            IFileStreamHandle uipOcrHashedFileHandle, out IReadOnlyCollection<PiiDetectedObject> piiData)
        {
            piiData = null;

            var result = Result.Try(() =>
            {
                using (var uipOcrStream = uipOcrFileHandle.GetStream())
                {
                    using (var uipOcrHashedStream = uipOcrHashedFileHandle.GetStream())
                    {
                        // The file is read as one JSON array of boxes; a malformed file throws
                        // inside Result.Try and becomes a failed Result.
                        var detectedObjects = uipOcrStream.JsonDeserialize<List<DetectedObject>>();

                        // Only boxes with BoxType 2 and non-blank text go to the predictor; every
                        // other box is written back with its values unchanged.
                        var uipOcrObjects = detectedObjects
                            .Where(x => x.BoxType == 2)
                            .Where(x => !string.IsNullOrWhiteSpace(x.Text))
                            .Select(o => new UipOcrObject(o))
                            .ToList();

                        var piiObjects = _predictor.predict(uipOcrObjects);


                        // Zip pairs the i-th prediction with the i-th input and stops at the
                        // shorter list, so trailing boxes without a prediction get no entry. The
                        // key is the original DetectedObject, which has no equality override here,
                        // so each list element maps to its own result.
                        var piiDetectedObjects = uipOcrObjects
                            .Zip(piiObjects, (ocr, pii) => (ocr.Reference, new ObfuscatedObject(ocr.Reference)
                            {
                                EntityType = pii.entity_type,
                                IsPii = pii.is_pii
                            }))
                            .ToDictionary(x => x.Reference, x => x.Item2);

                        var ocrWithPiiData = detectedObjects
                            .Select(ocr =>
                            {
                                // Boxes not sent or left without a prediction become plain copies
                                // with IsPii false, so the output keeps every input box in its
                                // original order.
                                var piiObject = piiDetectedObjects.ContainsKey(ocr)
                                    ? piiDetectedObjects[ocr]
                                    : new ObfuscatedObject(ocr);

                                if (!piiObject.IsPii)
                                {
                                    return piiObject;
                                }

                                // Only PII boxes are hashed; for example, text "Ab-12" becomes its
                                // 64-character hex digest with the pattern "Aa-00".
                                var (obfuscatedText, formatSafeHashing, obfuscated) =
                                    ObfuscateText(piiObject.Text);

                                if (!obfuscated)
                                {
                                    return piiObject;
                                }

                                piiObject.IsHashed = true;
                                piiObject.Text = obfuscatedText;
                                piiObject.FormatSafeHashing = formatSafeHashing;

                                return piiObject;
                            })
                            .ToList();

                        // IsPii is never written because of JsonIgnore, null fields such as
                        // FormatSafeHashing on unhashed boxes are left out, and explicit
                        // JsonProperty names take precedence over the camel-case resolver.
                        uipOcrHashedStream.JsonSerialize(ocrWithPiiData,
                            new Newtonsoft.Json.JsonSerializerSettings
                            {
                                MissingMemberHandling = Newtonsoft.Json.MissingMemberHandling.Ignore,
                                NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore,
                                ContractResolver =
                                    new Newtonsoft.Json.Serialization.CamelCasePropertyNamesContractResolver()
                            });

                        // The PII boxes keep their coordinates; their Text is now the hash, which
                        // the image step does not use.
                        var detectedPii = piiDetectedObjects.Values.Where(x => x.IsPii).ToList();
                        return Result.Success(detectedPii);
                    }
                }
            });

            if (result.IsSuccess)
            {
                piiData = result.Value;
            }

            return result.AsResult;
        }

        private Result ObfuscateInputImage(Bitmap inputImage, IFileStreamHandle obfuscatedInputImageFileHandle,
            IReadOnlyCollection<PiiDetectedObject> piiData)
        {
            return Result.Try(() =>
            {
                using var stream = obfuscatedInputImageFileHandle.GetStream();

                // IsPii is checked again, so only boxes flagged as PII are masked whatever
                // collection is passed in.
                var boundingBoxes = piiData
                    .Where(x => x.IsPii)
                    .Select(o => new RectangleF(o.X, o.Y, o.Width, o.Height))
                    .ToArray();

                // Drawing happens on a copy, so context.InputImage itself is left unchanged.
                var bitmap = new Bitmap(inputImage);

                using (var graphics = Graphics.FromImage(bitmap))
                {
                    using (var blackPen = new Pen(Color.Black))
                    {
                        using (var grayBrush = new SolidBrush(Color.DarkGray))
                        {
                            // Boxes are filled dark gray, then outlined in black; with no boxes,
                            // the copy is saved unmasked as JPEG.
                            if (boundingBoxes.Length > 0)
                            {
                                graphics.FillRectangles(grayBrush, boundingBoxes);
                                graphics.DrawRectangles(blackPen, boundingBoxes);
                            }
                        }
                    }
                }

                bitmap.Save(stream, System.Drawing.Imaging.ImageFormat.Jpeg);

                return Result.Success();
            });
        }

        /// <summary>
        /// Keeps a string's shape but not its content: uppercase letters become A, other letters a,
        /// digits 0, and everything else stays. For example, "Jo 42!" gives "Aa 00!" with the same
        /// length. A null word throws.
        /// </summary>
        public static string HashByFormatSafe(string word)
        {
            var builder = new StringBuilder();
            foreach (char symbol in word.ToCharArray())
            {
                if (Char.IsLetter(symbol))
                    builder.Append(Char.IsUpper(symbol) ? 'A' : 'a');
                else if (Char.IsDigit(symbol))
                    builder.Append('0');
                else
                    builder.Append(symbol);
            }

            return builder.ToString();
        }

        private (string text, string formatSafeHashing, bool obfuscated) ObfuscateText(string text)
        {
            // Blank or null text comes back unchanged with the flag false, so the caller leaves
            // the box unhashed.
            if (string.IsNullOrWhiteSpace(text))
            {
                return (text, "", false);
            }

            var hashedText = Obfuscate(text);
            var formatSafeHashing = HashByFormatSafe(text);
            return (hashedText, formatSafeHashing, true);
        }

        /// <summary>
        /// Returns the SHA-256 of the UTF-8 bytes as uppercase hex: 32 bytes give 64 characters,
        /// and equal inputs give equal output.
        /// </summary>
        private string Obfuscate(string text)
        {
            var salt = "";
            var saltedText = text + salt;
            var hash = _algorithm.ComputeHash(Encoding.UTF8.GetBytes(saltedText));
            var hashedText = new StringBuilder(hash.Length * 2);
            foreach (var hashByte in hash)
            {
                hashedText.Append(hashByte.ToString("X2"));
            }

            return hashedText.ToString();
        }
    }
}
