using CefSharp;
using CefSharp.Wpf;
using Stripe;

namespace DS_Defender_VPN
{
}
