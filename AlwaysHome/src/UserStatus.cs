namespace AlwaysHome
{
    /// <summary>
    /// 这个类用到了json序列化模型, 属性(字段)名要和json中的变量名保持一致, 注意大小写
    /// </summary>
    public class UserStatus
    {

        
        /// <summary>
        /// Field names must match the JSON keys exactly, including case.
        /// </summary>
        public string plan_status;
        public string service_in_use;
    }
}
