/*
 * Calls a JavaScript function by starting one node process per call. The module path and the
 * JSON-serialized arguments go on the command line, and the printed output is deserialized into T.
 */
using CliWrap;
using CliWrap.Buffered;
using Newtonsoft.Json;

namespace CYTANIX.PF.PinYinScriptEngineCliWrap.Interfaces
{
    public interface INodeServices
    {
        Task<T> InvokeAsync<T>(string modulePath, params object[] args);
    }

    /// <summary>
    /// 用 node 运行模块文件导出的函数，参数与结果为 JSON
    /// </summary>
    public class NodeServices : INodeServices
    {
        /// <summary>
        /// With -e, process.argv[1] is the module path and argv[2] the JSON array of arguments. The
        /// export, or its default, is called with the array spread and awaited, and undefined is
        /// printed as null so stdout stays valid JSON.
        /// </summary>
        private const string Runner = "const m=require(process.argv[1]);const f=typeof m==='function'?m:m.default;"
            + "Promise.resolve(f(...JSON.parse(process.argv[2]))).then(r=>process.stdout.write(JSON.stringify(r===undefined?null:r)));";

        public async Task<T> InvokeAsync<T>(string modulePath, params object[] args)
        {
            var result = await Cli.Wrap("node")
                .WithArguments(["-e", Runner, modulePath, JsonConvert.SerializeObject(args)])
                .ExecuteBufferedAsync();
            return JsonConvert.DeserializeObject<T>(result.StandardOutput);
        }
    }
}
