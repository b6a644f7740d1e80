/*
 * Mirrors a native proxy-info structure: access type and two string pointers.
 */
using System;

/// <summary>
/// 代理服务器结构体，InternetOpen函数用
/// </summary>
internal struct Struct_INTERNET_PROXY_INFO
{
    public int dwAccessType;
    public IntPtr proxy;
    public IntPtr proxyBypass;
};
