using Microsoft.Win32;

public class Pub_Oper_Regedit
{
    /// <summary>
    /// 设置注册表表的键值
    /// </summary>
    /// <param name="strName">名称</param>
    /// <param name="strValue">数值</param>
    /// <param name="strSubKey">指定节点位置</param>
    public static void SetRegValue(string strName, string strValue, string strSubKey)
    {
        // CreateSubKey opens the key or creates it if missing under HKEY_CURRENT_USER.
        RegistryKey RegHKCU = Registry.CurrentUser.CreateSubKey(strSubKey);
        RegHKCU.SetValue(strName, strValue);
        RegHKCU.Close();
    }
    /// <summary>
    /// 获取注册表的键值，从默认的
    /// </summary>
    /// <param name="strName">节点名称</param>
    /// <param name="strDefaultValue">默认的 没有，也不会乱搞错误</param>
    /// <param name="strSubKey">指定添加节点</param>
    /// <returns></returns>
    public static string GetRegValue(string strName, string strDefaultValue,string strSubKey)
    {
        string strValue = "";
        RegistryKey RegHKCU = Registry.CurrentUser.CreateSubKey(strSubKey);
        // The default is returned when the value is missing; a null default makes ToString throw.
        strValue = RegHKCU.GetValue(strName, strDefaultValue ).ToString();
        RegHKCU.Close();
        return strValue;
    }
    /// <summary>
    /// 获取注册表的键值
    /// </summary>
    /// <param name="strName">要获取的节名称</param>
    /// <param name="strSubKey">要添加的节名称</param>
    /// <returns></returns>
    public static object GetRegValue(string strName, string strSubKey)
    {
        object objValue = null;
        RegistryKey RegHKCU = Registry.CurrentUser.CreateSubKey(strSubKey);
        // Returns null when the value does not exist; even a read creates the subkey.
        objValue = RegHKCU.GetValue(strName);
        RegHKCU.Close();
        return objValue;
    }
}
