// 替身：SDM 宿主程序的主题控件（宿主不在本仓库），此处即普通 WPF 窗口与用户控件。
using System.Windows;
using System.Windows.Controls;

namespace SDM.UI.Foundation;

public class ThemedWindow : Window;

public class ThemedUserControl : UserControl;
