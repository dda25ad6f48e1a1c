using VelleTix.utils;
using LiteNetLib;
using Microsoft.Win32;
using Newtonsoft.Json;
using System.IO.Compression;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Windows.Threading;

namespace VelleTix { }
