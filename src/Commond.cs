/*
 * Builds outgoing command text in two forms: a semicolon-separated line wrapped in a fixed start
 * marker and a CR LF ending, or a JSON serialization of any object.
 */
using System.Collections.Generic;

namespace DrameRia
{
    internal static class Commond
    {
        #region 协议字段
        private static readonly string Cmd_STX = "02h";//命令起始符=ds('STX');
        private static readonly string Cmd_End = "\r\n";//命令结束符='#13#10')
        #endregion

        #region 构建命令
        /// <summary>
        /// Each parameter gets its own trailing semicolon, so Code "R" with ["1","2"] gives
        /// "02h;R;1;2;" plus CR LF, and an empty list gives "02h;R;" plus CR LF.
        /// </summary>
        public static string BuildCmd(string Code,List<string> Parameters)
        {
            string Result = Cmd_STX + ";" + Code + ";";

            foreach(string Item in Parameters)
            {
                Result = Result + Item + ";";
            }

            return Result + Cmd_End;
        }

        public static string BuildCmdScada(object _object)
        {
            string Cmd = LT.Utils.Json.JsonExtensions.ToJson(_object, false, false, false);
            
            return Cmd;
        }
        #endregion
    }
}
