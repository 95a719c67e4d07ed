namespace AlwaysHome
{
    public class UserConfigurationInfo
    {
        public int IsHomeproxyOnline { get; set; } // 是否为会话代理模式
        public int IsFixedEgressNode { get; set; } // 是否为共享带宽模式 1是 2否
        public string EgressNodeId { get; set; } // 共享的设备ID
        public string Username { get; set; } // 家宽节点ID
        public string DeviceIdentifier { get; set; } // 设备ID
        public string DeviceName { get; set; } // 设备名称
        public string DeviceModel { get; set; } // "DeviceModel": "IdeaCentre ideapad 330S-14ARR_81GY016NSC"
        public string OsVersion { get; set; } // "OsVersion": "Windows 11"
        public int CurrentDeviceNum { get; set; } // 正在使用共享带宽设备数量
        public int MaxDeviceNum { get; set; } // 限制同时使用共享设备数量
        public string PlanStatus { get; set; } // "PlanStatus": "failed" -> 服务已停用 "false" -> 服务已关闭
        public string ServiceInUse { get; set; } // "ServiceInUse": 1 服务已开启且本机是正在使用 "2" 服务已开启但在其他设备

        public bool isHomeproxy()
        {
            return 1 == this.IsFixedEgressNode && this.EgressNodeId.Equals(this.Username);
        }

        public bool isHomeproxyOffline()
        {
            return 1 == this.IsFixedEgressNode && !this.EgressNodeId.Equals(this.Username) && !(1 == this.IsHomeproxyOnline);
        }
    }
}
