using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace TaskMining.Queue.Ocr.Engine.UiPath
{
    /// <summary>
    /// This is a class to represent one text element in the OCR result
    /// </summary>
    public class UiPathOcrElement
    {
        /// <summary>
        /// x coordinate of the upper-left corner of this element
        /// </summary>
        public Int64 X { get; set; }

        /// <summary>
        /// y coordinate of the upper-left corner of this element
        /// </summary>
        public Int64 Y { get; set; }

        /// <summary>
        /// element width
        /// </summary>
        public Int64 W { get; set; }

        /// <summary>
        /// element height
        /// </summary>
        public Int64 H { get; set; }


        /// <summary>
        /// OCR recognition score
        /// </summary>
        public float Score { get; set; }

        /// <summary>
        /// prediction flag
        /// </summary>
        public string Flag { get; set; }

        /// <summary>
        /// OCR recognized label/category 
        /// </summary>
        public string Label { get; set; }

        /// <summary>
        /// OCR recognized text
        /// </summary>
        public string Text { get; set; }

        /// <summary>
        /// OCR recognized box type
        /// </summary>
        public int BoxType { get; set; }

        /// <summary>
        /// Whether this element is a hash entity
        /// </summary>
        public bool IsHashed { get; set; }

        /// <summary>
        /// hash input format 
        /// </summary>
        public string FormatSafeHashing { get; set; }

        /// <summary>
        /// pii entity type
        /// </summary>
        public string PiiEntityType { get; set; }
    }
}
