// Stands in for FishNet's code generation step, which rewrites each compiled RPC method. Run on the compiled Game.dll
// (src/Game.csproj calls it after compiling), it gives each [ServerRpc] method whose last parameter is a
// NetworkConnection its caller at entry, and makes each [TargetRpc] method return at entry unless its first parameter,
// the target, is this process's client (ClientManager.RpcCaller and RpcReachesHere say which). Line numbers stay: the
// symbols are rewritten with the assembly. An assembly already rewritten is left as it is.
using System.Linq;
using Mono.Cecil;
using Mono.Cecil.Cil;

const string Connection = "FishNet.Connection.NetworkConnection";
var path = args[0];
using var module = ModuleDefinition.ReadModule(path, new ReaderParameters { ReadWrite = true, ReadSymbols = true });
bool changed = false;
foreach (var method in module.GetTypes().SelectMany(t => t.Methods).Where(m => m.HasBody && m.HasParameters))
{
    bool Marked(string name) => method.CustomAttributes.Any(a => a.AttributeType.FullName == "FishNet.Object." + name);
    bool server = Marked("ServerRpcAttribute");
    var conn = server ? method.Parameters[^1] : Marked("TargetRpcAttribute") ? method.Parameters[0] : null;
    var body = method.Body.Instructions;
    if (conn?.ParameterType.FullName != Connection || body.Count > 1 && body[1].Operand is MethodReference { DeclaringType.Name: "ClientManager" }) continue;
    var manager = new TypeReference("FishNet.Managing.Client", "ClientManager", module, conn.ParameterType.Scope);
    var il = method.Body.GetILProcessor();
    var start = body[0];
    il.InsertBefore(start, il.Create(OpCodes.Ldarg, conn));
    if (server)
    {
        var caller = new MethodReference("RpcCaller", conn.ParameterType, manager) { Parameters = { new ParameterDefinition(conn.ParameterType) } };
        il.InsertBefore(start, il.Create(OpCodes.Call, caller));
        il.InsertBefore(start, il.Create(OpCodes.Starg, conn));
    }
    else
    {
        var reaches = new MethodReference("RpcReachesHere", module.TypeSystem.Boolean, manager) { Parameters = { new ParameterDefinition(conn.ParameterType) } };
        il.InsertBefore(start, il.Create(OpCodes.Call, reaches));
        il.InsertBefore(start, il.Create(OpCodes.Brtrue, start));
        il.InsertBefore(start, il.Create(OpCodes.Ret));
    }
    changed = true;
}
if (changed) module.Write(new WriterParameters { WriteSymbols = true });
