/*
 * Plain holder for one circle-search result: center X and Y, radius and a found flag, printed with
 * two decimals by `ToString`.
 */
namespace BelmeZa.VisionMaster
{
    public class VMCircleFindResult
    {
        public double CenterX { get; set; }
        public double CenterY { get; set; }
        public double Radius { get; set; }
        public bool IsFound { get; set; }

        public override string ToString()
        {
            return string.Format("圆心=({0:F2}, {1:F2}), 半径={2:F2}, 找到={3}", CenterX, CenterY, Radius, IsFound);
        }
    }
}
