/*
 * Wraps one TCP socket to a SCADA server and exchanges JSON request and reply messages over it. A
 * connect method opens ClientSocket; Connect2 and ConnectManager first probe the endpoint with a
 * throwaway socket through TcpPing, and Connect2 then logs in over the new connection. Each
 * command method builds an anonymous object with a numeric _type and serializes it. It sends the
 * result through SendSocketMessage, which waits for a CR LF-terminated reply, and hands that reply
 * to RequestResult, which parses it into Result and checks its success flag. Batch writes collect
 * id and value pairs in paraMPairs, which DoFctWriteMultiple sends in one request and then clears.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using LT.Utils.Json;
using Newtonsoft.Json;
using SuperSocketServer.Common;

namespace DrameRia
{
    /// <summary>
    /// C#对接风电通用SCADA SDK
    /// </summary>
    public class LTSCADAApi : IDisposable
    {
        #region 私有字段
        /// <summary>
        /// 待批量写入的记录
        /// </summary>
        private Dictionary<int, string> paraMPairs = new Dictionary<int, string>();
        #endregion

        #region 连接字
        /// <summary>
        /// TCP连接socket
        /// </summary>
        private Socket ClientSocket = null;
        #endregion

        #region 连接
        /// <summary>
        /// 连接SCADA
        /// </summary>
        /// <param name="IP">服务器IP</param>
        /// <param name="Port">服务器端口</param>
        /// <param name="LocalIP">本地IP</param>
        /// <param name="LocalPort">本地端口</param>
        /// <returns></returns>
        public bool Connect(string IP, int Port,string LocalIP,int LocalPort)
        {
            // Any earlier socket is closed first. The new socket is bound to the given local
            // address and port before connecting, so the server sees that fixed source endpoint.
            try
            {
                ClientSocket?.Close();
                ClientSocket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);

                IPAddress ipAddress = IPAddress.Parse(IP);
                IPEndPoint locEP = new IPEndPoint(IPAddress.Parse(LocalIP), LocalPort);

                IPEndPoint ipEndPoint = new IPEndPoint(ipAddress, Port);
                // Bind has to come before Connect. A local port already in use makes Bind throw,
                // and the method then returns false.
                ClientSocket.Bind(locEP);
                ClientSocket.Connect(ipEndPoint);

                return true;
            }
            catch (Exception)
            {
                // Any failure in parsing, binding or connecting is reduced to false with no
                // message, and the new socket stays assigned to ClientSocket.
                return false;
            }
        }

        /// <summary>
        /// 连接SCADA服务器，同时登录SCADA服务系统
        /// </summary>
        /// <param name="IP"></param>
        /// <param name="Port"></param>
        /// <param name="LocalPort"></param>
        /// <param name="errMsg"></param>
        /// <param name="socket"></param>
        /// <returns></returns>
        public bool Connect2(
            string IP,
            int Port,
            int LocalPort,
            out string errMsg,
            Socket socket = null)
        {
            try
            {
                errMsg = string.Empty;

                // The probe runs on a separate socket with the _ConnectTimeout wait. An
                // unreachable server therefore fails here with errTCPConnectionFailed before
                // ClientSocket is touched.
                if (TcpPing(IP, Port, out errMsg) == false) throw new Exception(errMsg);


                // A socket passed in by the caller is used in place of a new one, and from then on
                // it is owned and closed by this instance; the socket it replaces is closed first.
                ClientSocket?.Close();
                if (socket != null)
                    this.ClientSocket = socket;
                else
                    ClientSocket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);

                IPAddress ipAddress = IPAddress.Parse(IP);
                ClientSocket.Connect(ipAddress, Port);

                // Login runs over the same socket right after connecting; if it fails the method
                // returns false with the socket still open, until DisConnect or the next connect.
                if (DoLogin("admin", "PASSWORD_PLACEHOLDER", out errMsg) == false) throw new Exception(errMsg);

                return true;
            }
            catch (Exception e)
            {
                // Every failure, including a refused login, lands here. The message thrown from
                // TcpPing or DoLogin is kept but prefixed, so errMsg never carries their bare
                // text.
                errMsg = "连接SCADA服务失败:" + e.Message;
                return false;
            }
        }

        public bool ConnectManager(
            string IP,
            int Port,
            int LocalPort,
            out string errMsg)
        {
            try
            {
                errMsg = string.Empty;

                // This follows the same probe-then-connect sequence as Connect2, but it performs
                // no login and always creates its own socket.
                if (TcpPing(IP, Port, out errMsg) == false) throw new Exception(errMsg);

                ClientSocket?.Close();
                ClientSocket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);

                IPAddress ipAddress = IPAddress.Parse(IP);
                ClientSocket.Connect(ipAddress, Port);

                return true;
            }
            catch (Exception e)
            {
                errMsg = "连接SCADA服务失败:" + e.Message;
                return false;
            }
        }



        /// <summary>
        /// 断开SCADA
        /// </summary>
        public void DisConnect()
        {
            try
            {
                // The socket is closed but ClientSocket keeps the reference. Later commands
                // therefore fail on the closed socket until a connect method replaces it.
                if (ClientSocket != null)
                {
                    ClientSocket.Close();
                }
            }
            catch (Exception e)
            {
                // A close error is rethrown with a prefix instead of being returned as a flag,
                // unlike the connect methods.
                throw new Exception("断开SCADA服务器失败:" + e.Message);
            }

            

        }
        #endregion

        #region 实现辅助接口

        /// <summary>
        /// 资源释放
        /// </summary>
        public void Dispose()
        {
            // Only the socket is disposed; queued batch records in paraMPairs are left as they
            // are.
            if (ClientSocket != null)
            {
                ClientSocket.Dispose();
            }
        }
        #endregion

        #region 功能命令接口、

        #region 规划

        /// <summary>
        /// 切换工程
        /// </summary>
        /// <param name="_ProductLineName">产线名称</param>
        /// <param name="_ProductName">工程英文简称</param>
        /// <param name="_WorkStationName">工位编号</param>
        /// <param name="errMsg"></param>
        /// <returns></returns>
        public bool DoDoChangeModel(
            string _ProductLineName,
            string _ProductName,
            out string errMsg,
            string _WorkStationName = null)
        {
            try
            {
                // The server selects the operation from the numeric _type, and the anonymous
                // object's property names become the JSON field names. Renaming a property
                // therefore changes what goes over the wire.
                var request = new { _type = 7, _ProductLineName = _ProductLineName, _ProductName = _ProductName, _WorkStationName = _WorkStationName };

                var responseStr = SendSocketMessage(JsonExtensions.ToJson(request, false, false, false));


                // Only the success flag and message matter here; any result payload in the reply
                // is discarded.
                return RequestResult(responseStr, out _, out errMsg);
            }
            catch (Exception e)
            {
                errMsg = e.Message;
                return false;
            }
        }

        /// <summary>
        /// 读多个(客户端封包读)
        /// </summary>
        /// <param name="_Id">批量id</param>
        public string[,] DoFctReadMultiple(int[] _Id)
        {
            try
            {
                // All ids go out in one request with _DBType 1. The reply's result field is read
                // as a JSON object that maps names to string values.
                var request = new { _type = 2, _DBType = 1, _Index = _Id };
                var responseStr = SendSocketMessage(JsonExtensions.ToJson(request, false, false, false));
                Result result;
                if (RequestResult(responseStr, out result, out _))
                {
                    // result.result is turned back into text with ToString and parsed a second
                    // time, as a string-to-string dictionary.
                    Dictionary<string, string> _Result = JsonUtil.ToObject<Dictionary<string, string>>(result.result.ToString());

                    // Each entry becomes one row, with the key in column 0 and the value in column
                    // 1. For example, {"a":"1","b":"2"} gives rows ["a","1"] and ["b","2"], in the
                    // dictionary's enumeration order.
                    string[,] res = new string[_Result.Count, 2];
                    int ii = 0;
                    foreach (var item in _Result)
                    {
                        res[ii, 0] = item.Key;
                        res[ii, 1] = item.Value;
                        ii++;
                    }
                    return res;
                }
                else
                {
                    // A refusal from the server returns null and its message is dropped. Send,
                    // receive and parse errors instead leave through the catch as an exception
                    // carrying the same message text.
                    return null;
                }
            }
            catch (Exception e)
            {
                throw new Exception(e.Message);
            }
        }

        /// <summary>
        /// 读单个
        /// </summary>
        /// <param name="_name"></param>
        /// <param name="result"></param>
        /// <param name="errMsg"></param>
        public bool DoFctReadSingle(string _name,out string result,out string errMsg)
        {
            // result is set before the try so that it is empty on every false return.
            result = string.Empty;
            try
            {
                var request = new { _type = 49, _Name = _name, _DBType = 1 };

                var responseStr = SendSocketMessage(JsonExtensions.ToJson(request, false, false, false));


                Result r;
                if (RequestResult(responseStr, out r, out errMsg))
                {
                    // The payload comes back as its ToString text and is not parsed into any type.
                    result = r.result.ToString();
                    return true;
                }
                else
                {
                    return false;
                }
            }
            catch (Exception e)
            {
                errMsg = e.Message;
                return false;
            }
        }
        #endregion

        #region 写多个

        /// <summary>
        /// 添加写入记录
        /// </summary>
        /// <param name="id"></param>
        /// <param name="par"></param>
        /// <returns></returns>
        public bool DoAddParWriteMultiple(int id,string par)
        {
            // A duplicate id is rejected with false, and the first value stays queued. Records
            // remain in paraMPairs until DoFctWriteMultiple or InitParWriteMultiple clears them.
            if (paraMPairs.ContainsKey(id) == true)
            {
                return false;
            }

            paraMPairs.Add(id, par);

            return true;
        }

        public bool DoFctWriteMultiple(out string errMsg)
        {
            errMsg = string.Empty;
            try
            {
                // All queued pairs are sent together as one _type 15 request through
                // ToFctWriteMultiple.
                if (ToFctWriteMultiple(paraMPairs,out errMsg))
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }
            catch (Exception e)
            {
                errMsg = e.Message;
                return false;
            }
            finally
            {
                // The queue is cleared in finally, so records are discarded whether the write
                // succeeded, was refused or threw. To retry, a caller must add them again.
                InitParWriteMultiple();
            }
        }

        /// <summary>
        /// This public path sends any dictionary directly and never reads or clears paraMPairs; an
        /// empty dictionary is still sent as a request.
        /// </summary>
        public bool ToFctWriteMultiple(Dictionary<int,string> _paraMPairs, out string errMsg)
        {
            try
            {
                var request = new { _type = 15, _paraMPairs = _paraMPairs };

                var responseStr = SendSocketMessage(JsonExtensions.ToJson(request, false, false, false));


                return RequestResult(responseStr, out _, out errMsg);
            }
            catch (Exception e)
            {
                errMsg = e.Message;
                return false;
            }
        }

        public void InitParWriteMultiple()
        {
            // Queued records are discarded without being sent.
            paraMPairs.Clear();
        }

        #endregion

        /// <summary>
        /// 写单个
        /// </summary>
        /// <param name="_name"></param>
        /// <param name="_value"></param>
        /// <param name="errMsg"></param>
        /// <returns></returns>
        public bool DoFctWriteSingle(   string _name,   string _value, out string errMsg)
        {
            // The value travels as text in _FormatValue under the given name; unlike the reads, no
            // _DBType field is sent.
            try
            {
                //CMD_WRITE_SINGLE
                var request = new { _type = 5, _Name = _name,_FormatValue= _value};

                var responseStr = SendSocketMessage(JsonExtensions.ToJson(request, false, false, false));


                return RequestResult(responseStr, out _, out errMsg);
            }
            catch (Exception e)
            {
                errMsg = e.Message;
                return false;
            }
        }

        #region 重启SCADA服务器
        /// <summary>
        /// 重启SCADA服务器
        /// </summary>
        /// <param name="errMsg"></param>
        /// <returns></returns>
        public bool DoReSETDataServer(out string errMsg)
        {
            try
            {
                // The request carries no fields besides _type 10. The return value reflects only
                // the server's reply to it, and the socket is left as it is afterwards.
                var request = new { _type = 10 };

                var responseStr = SendSocketMessage(JsonExtensions.ToJson(request, false, false, false));


                return RequestResult(responseStr, out _, out errMsg);
            }
            catch (Exception e)
            {
                errMsg = e.Message;
                return false;
            }
        }
        #endregion

        #region 登录
        /// <summary>
        /// 登录SCADA服务系统
        /// </summary>
        /// <param name="_user"></param>
        /// <param name="_password"></param>
        /// <param name="errMsg"></param>
        /// <returns></returns>
        private bool DoLogin(string _user, string _password, out string errMsg)
        {
            try
            {
                // The user name and password travel as ordinary JSON fields over the same socket
                // used for commands. A refused login yields false together with the server's
                // message.
                var request = new { _type = 11, _user = _user, _password = _password };

                var responseStr = SendSocketMessage(JsonExtensions.ToJson(request, false, false, false));


                return RequestResult(responseStr, out _, out errMsg);
            }
            catch (Exception e)
            {
                errMsg = e.Message;
                return false;
            }
        }

        #endregion


        #region MQTT发布
        /// <summary>
        /// MQTT客户端消息发布
        /// </summary>
        /// <param name="topic"></param>
        /// <param name="_value"></param>
        /// <param name="errMsg"></param>
        /// <returns></returns>
        public bool DoMqttPublish(string topic,string _value, out string errMsg)
        {
            try
            {
                // This client does not publish anything itself; it asks the server, through a
                // _type 12 request, to publish _value on topic.
                var request = new { _type = 12, _topic = topic, _value = _value };

                var responseStr = SendSocketMessage(JsonExtensions.ToJson(request, false, false, false));


                return RequestResult(responseStr, out _, out errMsg);
            }
            catch (Exception e)
            {
                errMsg = e.Message;
                return false;
            }
        }
        #endregion

        #region 连接检查
        /// <summary>
        /// 判断是否已连接SCADA服务
        /// </summary>
        /// <param name="errMsg"></param>
        /// <returns></returns>
        public bool IsConnected(out string errMsg)
        {
            try
            {
                // Connection is judged by a full round trip, not by the socket state. A success
                // reply within TimeRecOut counts as connected, and any send, receive or parse
                // error yields false.
                var request = new { _type = 6 };

                var responseStr = SendSocketMessage(JsonExtensions.ToJson(request, false, false, false));

                return RequestResult(responseStr, out _, out errMsg);
            }
            catch (Exception e)
            {
                errMsg = e.Message;
                return false;
            }
        }
        #endregion

        #region  获取下位机连接状态
        /// <summary>
        /// 获取下位机连接状态
        /// </summary>
        /// <param name="_paraMPairs"></param>
        /// <param name="errMsg"></param>
        /// <returns></returns>
        public short[,] GetLowerComputerStatus(short[] _paraMPairs, out string errMsg)
        {
            try
            {
                // The short array goes out under the field name _paraMPairs, and the reply's
                // result is read as a map from short keys to short values.
                var request = new { _type = 9, _paraMPairs = _paraMPairs };

                var responseStr = SendSocketMessage(JsonExtensions.ToJson(request, false, false, false));

                Result result;
                if (RequestResult(responseStr, out result, out errMsg))
                {
                    Dictionary<short, short> _Result = JsonUtil.ToObject<Dictionary<short, short>>(result.result.ToString());

                    // Rows are built as key and value pairs, as in DoFctReadMultiple. Unlike that
                    // method, errors come back as null plus errMsg rather than as an exception.
                    short[,] res = new short[_Result.Count, 2];
                    int ii = 0;
                    foreach (var item in _Result)
                    {
                        res[ii, 0] = item.Key;
                        res[ii, 1] = item.Value;
                        ii++;
                    }
                    return res;
                }
                else
                {
                    return null;
                }
            }
            catch (Exception e)
            {
                errMsg = e.Message;
                return null;
            }
        }
        #endregion

        #region 获取本机IP
        /// <summary>
        /// 获取本机IP（优先10.10网段）
        /// </summary>
        /// <returns></returns>
        public string getLocalIP()
        {
            string localIP = null;
            // Addresses are walked in the order DNS returns them, and the first one whose text
            // begins with "10.10" is returned. If none matches, the last address seen is returned,
            // or null when the list is empty.
            IPHostEntry hostEntry = Dns.GetHostByName(Dns.GetHostName());
            foreach (IPAddress address in hostEntry.AddressList)
            {
                localIP = Convert.ToString(address);
                if (localIP.Substring(0, 5) == "10.10")
                {
                    return localIP;
                }
            }
            return localIP;
        }
        #endregion

        #endregion

        #region 超时设定
        /// <summary>
        ///超时等待时间（默认20秒）
        /// </summary>
        public uint TimeRecOut { get; set; } = 20000;
        /// <summary>
        /// 连接超时(毫秒，默认20S)
        /// </summary>
        public int _ConnectTimeout = 20000;
        #endregion

        #region 收发数据
        /// <summary>
        /// 定义的最大的额接收的数据的大小 ，默认 10000000，可以自己设定
        /// </summary>
        private int Size = 10000000;
        #endregion

        #region 通讯逻辑
        /// <summary>
        /// 发送消息
        /// </summary>
        /// <param name="Cmd"></param>
        /// <returns></returns>
		private string SendSocketMessage(string Cmd)
        {
            // One command is sent, then Available is polled every 2 ms until the collected text
            // contains CR LF, the time limit passes or the size cap is hit.
            try
            {
                string strResult = "";
                // CR LF is appended here, so callers pass bare JSON; the same terminator is what
                // marks the end of the reply.
                byte[] bytes = Encoding.UTF8.GetBytes(Cmd+"\r\n");

                //剔除socket无用的缓存数据
                int rec = ClientSocket.Available;

                // Bytes already waiting, such as a late reply to an earlier request that timed
                // out, are read and thrown away so they are not taken as this command's answer.
                if (rec > 0)
                {
                    Byte[] rec_data = new Byte[rec];
                    ClientSocket.Receive(rec_data, 0, rec, SocketFlags.None);
                }

                //发送数据
                ClientSocket.Send(bytes);


                //接收数据
                bool is_timeout = false;
                int startTick = Environment.TickCount; //当时时间
                rec = ClientSocket.Available;
                Decoder decoder = Encoding.UTF8.GetDecoder();
                // The loop ends once CR LF appears anywhere in the text. Anything that arrived
                // after the terminator in the same read is returned along with it.
                while ((rec < Size) && (is_timeout == false) && (strResult.Contains("\r\n") == false))
                {
                    System.Threading.Thread.Sleep(2);
                    rec = ClientSocket.Available;
                    // Size caps both a single pending read and the total text length at 10000000,
                    // and crossing either limit throws.
                    if (rec > Size || strResult.Length > Size)
                    {
                        throw new Exception(string.Format("接收数据超过设定值{0}BYTE！", Size));
                    }
                    // TickCount is a signed millisecond counter that wraps; the int subtraction wraps
                    // with it, so the elapsed time stays right, and is compared with the uint as a long.
                    is_timeout = Environment.TickCount - startTick > TimeRecOut;   //判断接收是否超时
                    // With the default TimeRecOut of 20000, a reply that still lacks CR LF once
                    // more than 20000 ms have passed since the send ends the loop here.
                    if (is_timeout)
                    {
                        // Whatever has arrived is drained before throwing, so it cannot leak into
                        // the next command's reply.
                        if (rec > 0)
                        {
                            Byte[] rec_data = new Byte[rec];
                            ClientSocket.Receive(rec_data, 0, rec, SocketFlags.None);
                        }
                        throw new Exception("接收数据超时！");
                    }
                    if (!is_timeout && rec > 0)
                    {
                        Byte[] rec_data = new Byte[rec];
                        ClientSocket.Receive(rec_data, 0, rec, SocketFlags.None);
                        // One decoder for the whole reply keeps the bytes of a multi-byte UTF-8
                        // character split across two reads until the rest arrives.
                        char[] rec_chars = new char[decoder.GetCharCount(rec_data, 0, rec)];
                        strResult += new string(rec_chars, 0, decoder.GetChars(rec_data, 0, rec, rec_chars, 0));
                    }
                }

                // The returned text still ends with the CR LF terminator.
                return strResult;

            }
            catch (Exception e)
            {
                throw new Exception(e.Message);
            }
        }
        #endregion

        #region 检查连接
        /// <summary>
        /// 快速探测TCP服务器
        /// </summary>
        /// <param name="Host"></param>
        /// <param name="Port"></param>
        /// <param name="errMsg"></param>
        /// <returns></returns>
        private bool TcpPing(string Host, int Port, out string errMsg)
        {
            bool pingSuccess = false;
             errMsg = string.Empty;
            // A throwaway socket is used and closed either way. The probe only shows whether a
            // connect attempt completes, and ClientSocket is never touched.
            var skt = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            try
            {
                // WaitOne gives false if nothing completes within _ConnectTimeout ms, 20000 by
                // default; that case sets the text errTCPConnectionFailed.
                bool connected = skt.BeginConnect(Host, Port, null, null).AsyncWaitHandle.WaitOne(_ConnectTimeout, true);
                if (!connected) errMsg = "errTCPConnectionFailed";
                pingSuccess = connected;
            }
            catch
            {
                // Resolution and argument errors produce the same message as a timeout, so callers
                // cannot tell them apart.
                errMsg = "errTCPConnectionFailed";
                pingSuccess = false;
            }
            skt.Close();
            return pingSuccess;
        }
        #endregion

        #region 处理返回的结果
        /// <summary>
        /// 解析服务器返回的结果
        /// </summary>
        /// <param name="ResponseStr"></param>
        /// <param name="JResult"></param>
        /// <param name="errMsg"></param>
        /// <returns></returns>
        private bool RequestResult(string ResponseStr, out Result JResult,out string errMsg)
        {
            errMsg = string.Empty;
            // JResult is cleared before parsing so that the catch can see whether the reply was
            // parsed at all.
            JResult = null;

            try
            {
                // Newtonsoft.Json parses the whole reply into Result, and only its success and
                // message fields decide the outcome here.
                JResult = JsonConvert.DeserializeObject<Result>(ResponseStr);

                // A reply that parses but has success set to false gives false, with the prefix
                // 请求失败: placed before the server's message.
                if (JResult.success == false)
                {
                    errMsg ="请求失败:"+ JResult.message;
                    return false;
                }

                return true;
            }
            catch (Exception e)
            {
                // When parsing threw, JResult is null and errMsg becomes " --- " plus the
                // exception text. A reply that deserializes to null also ends here, because
                // reading success then throws.
                errMsg = JResult?.message + " --- " + e.Message;
                return false;
            }
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="Pars"></param>
        /// <returns></returns>
        private static string ParsToString<T>(T Pars)
        {
            return null;
        }
        #endregion
    }
}
