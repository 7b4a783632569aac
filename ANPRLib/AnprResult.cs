/*
 * Holds one recognition outcome: a non-empty Error marks failure, otherwise PlateNumber,
 * Confidence and the plate outline points.
 */
using System.Collections.Generic;
using System.Drawing;

namespace ANPRLib {
    public class AnprResult
    {
        public string Error { get; set; }
        public string PlateNumber { get; set; }
        public decimal Confidence { get; set; }
        public List<Point> Coordinates { get; } = new List<Point>();

        public override string ToString()
        {
            return $"[PlateNum: \"{PlateNumber}\", Confidence: {Confidence}]";
        }
    }
}
