using Newtonsoft.Json;
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Management;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using static System.Net.Mime.MediaTypeNames;

namespace AlwaysHome
{
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "15.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    internal class Resource1
    {

        private static global::System.Resources.ResourceManager resourceMan;

        private static global::System.Globalization.CultureInfo resourceCulture;

        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        internal Resource1()
        {
        }

        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Resources.ResourceManager ResourceManager
        {
            get
            {
                if (object.ReferenceEquals(resourceMan, null))
                {
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("AlwaysHome.Resource1", typeof(Resource1).Assembly);
                    resourceMan = temp;
                }
                return resourceMan;
            }
        }

        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Globalization.CultureInfo Culture
        {
            get
            {
                return resourceCulture;
            }
            set
            {
                resourceCulture = value;
            }
        }

        internal static System.Drawing.Icon header_close1
        {
            get
            {
                object obj = ResourceManager.GetObject("header_close1", resourceCulture);
                return ((System.Drawing.Icon)(obj));
            }
        }

        internal static System.Drawing.Icon header_close2
        {
            get
            {
                object obj = ResourceManager.GetObject("header_close2", resourceCulture);
                return ((System.Drawing.Icon)(obj));
            }
        }

        internal static System.Drawing.Icon header_min1
        {
            get
            {
                object obj = ResourceManager.GetObject("header_min1", resourceCulture);
                return ((System.Drawing.Icon)(obj));
            }
        }

        internal static System.Drawing.Icon header_min2
        {
            get
            {
                object obj = ResourceManager.GetObject("header_min2", resourceCulture);
                return ((System.Drawing.Icon)(obj));
            }
        }

        internal static System.Drawing.Icon home_connect_start
        {
            get
            {
                object obj = ResourceManager.GetObject("home_connect_start", resourceCulture);
                return ((System.Drawing.Icon)(obj));
            }
        }

        internal static System.Drawing.Icon home_connect_stop
        {
            get
            {
                object obj = ResourceManager.GetObject("home_connect_stop", resourceCulture);
                return ((System.Drawing.Icon)(obj));
            }
        }
    }

    internal class TextBoxLabel : RichTextBox
    {
        [DllImport("user32", EntryPoint = "HideCaret")]
        static extern bool HideCaret(IntPtr hWnd);

        [DllImport("user32", EntryPoint = "ShowCaret")]
        static extern bool ShowCaret(IntPtr hWnd);

        public TextBoxLabel()
        {
            // 禁止控件接收焦点
            this.SetStyle(ControlStyles.Selectable, false);
            // 失去焦点时隐藏选中标记
            this.HideSelection = true;

            this.GotFocus += TextBoxLabel_GotFocus;
            this.MouseDown += TextBoxLabel_MouseDown;
            this.MouseMove += TextBoxLabel_MouseMove;
        }

        private void TextBoxLabel_GotFocus(object sender, EventArgs e)
        {
            HideCaret(((RichTextBox)sender).Handle);
        }

        private void TextBoxLabel_MouseDown(object sender, MouseEventArgs e)
        {
            HideCaret(((RichTextBox)sender).Handle);
        }

        private void TextBoxLabel_MouseMove(object sender, MouseEventArgs e)
        {
            if (((RichTextBox)sender).SelectedText.Length > 0)
            {
                ((RichTextBox)sender).SelectionLength = 0;
            }
        }
    }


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
