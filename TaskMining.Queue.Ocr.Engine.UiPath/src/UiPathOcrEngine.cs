using System.Collections.Generic;
using System.Linq;
using System.Text;
using Newtonsoft.Json;
using UiPath.ProcessDiscovery.Queue.Interfaces;
using cv_ocr_wrapper;
using Newtonsoft.Json.Serialization;

namespace TaskMining.Queue.Ocr.Engine.UiPath
{
    public class UiPathOcrEngine
    {
        private readonly Predictor _predictor;

        public UiPathOcrEngine()
        {
            Predictor.init(null);
            _predictor = Predictor.getInstance();
        }

        public byte[] Recognize(IProcessingContext context)
        {
            var ocrDetections = _predictor.predict(context.InputImage, (int)TaskType.All);

            var ocrData = ocrDetections
                .ToList()
                .Select(detectedObj => ConvertToUiPathOcrElement(detectedObj));

            return SerializeOcrData(ocrData);
        }

        private static byte[] SerializeOcrData(IEnumerable<UiPathOcrElement> ocrData)
        {
            var ocrDataAsString = JsonConvert.SerializeObject(ocrData, new JsonSerializerSettings
            {
                MissingMemberHandling = MissingMemberHandling.Ignore,
                NullValueHandling = NullValueHandling.Ignore,
                ContractResolver = new CamelCasePropertyNamesContractResolver()
            });

            return Encoding.UTF8.GetBytes(ocrDataAsString);
        }

        private static UiPathOcrElement ConvertToUiPathOcrElement(DetectedObject detectedObj)
        {
            return new UiPathOcrElement
            {
                X = detectedObj.x,
                Y = detectedObj.y,
                W = detectedObj.w,
                H = detectedObj.h,
                Score = detectedObj.score,
                Flag = detectedObj.flag,
                Label = detectedObj.label,
                Text = detectedObj.text,
                BoxType = detectedObj.boxType
            };
        }
    }
}
