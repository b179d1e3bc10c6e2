/*
 * Holds the threshold and open-detection settings as public fields, with defaults from the
 * parameterless constructor and a copy constructor that takes every field from another instance.
 */
namespace SensorCheck
{
    public class GetMapParam
    {
        public int ThreshHigh;          // 하이 임계값
        public int ThreshLow;           // 로우 임계값
        public int ThreshMerge;
        public double ThreshShort;      // Short 관점 임계값
        public double OpenRatio;
        public double OpenConnectTH;
        public int OpenDetectNum;

        public GetMapParam()
        {
            // 기본값 설정
            ThreshHigh = 100;
            ThreshLow = 50;
            ThreshMerge = 30;
            ThreshShort = 50;
            OpenRatio = 0.7;
            OpenConnectTH = 0.5;
            OpenDetectNum = 1;
        }

        /// <summary>
        /// Does not run the default constructor; Set fills every field from p, so p must not be
        /// null.
        /// </summary>
        public GetMapParam(GetMapParam p)
        {
            // GetMapParam 값 복사해 새로운 GetMapParam 생성
            Set(p);
        }        

        /// <summary>
        /// Copies all seven fields; a field missing here would stay zero in copies.
        /// </summary>
        public void Set(GetMapParam p)
        {
            // 입력된 값으로 설정
            ThreshHigh  = p.ThreshHigh;
            ThreshLow   = p.ThreshLow;
            ThreshMerge = p.ThreshMerge;
            ThreshShort = p.ThreshShort;
            OpenRatio   = p.OpenRatio;
            OpenConnectTH = p.OpenConnectTH;
            OpenDetectNum = p.OpenDetectNum;
        }
    }
}
