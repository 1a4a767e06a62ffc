/*
 * Host scale settings nested inside AttributeNotify. The fields match those that ScaleAttribute
 * keeps for each scale, and BlankingWay is 1 for automatic and 2 for manual.
 */
namespace ControllerLib.Business.ORM
{
    public class AttributeNotify
    {
        /// <summary>
        /// 主机秤设置
        /// </summary>
        public class ScaleSettingType
        {
            public bool PL { get; set; }            //正反托秤标记
            public int BlankingWay { get; set; }    //清废方式//1.自动清废//2人工清废
            public bool MiddleBucket { get; set; }  //中间斗秤
            public bool SamePipeline { get; set; }  //同管路
        }
    }
}
