// Part of the Netcode stand-in. C# can't intercept a call, so, as Netcode does, this rewrites the
// compiled assembly: every method marked [ServerRpc] or [ClientRpc] gets, as its first lines,
//     if (RpcDispatch.Intercept(this, "Name", new object[] { args })) return;
// so that a call made where the body doesn't belong is sent instead of run. Running it twice
// changes nothing.
using System;
using System.IO;
using System.Linq;
using Mono.Cecil;
using Mono.Cecil.Cil;

namespace Weaver
{
    public static class Program
    {
        private const string Marker = "<RpcWoven>";

        public static int Main(string[] args)
        {
            if (args.Length != 1)
            {
                Console.Error.WriteLine("usage: Weaver <assembly.dll>");
                return 2;
            }

            var path = args[0];
            var hasSymbols = File.Exists(Path.ChangeExtension(path, ".pdb"));
            using var module = ModuleDefinition.ReadModule(path, new ReaderParameters { ReadWrite = true, ReadSymbols = hasSymbols });
            if (module.Types.Any(t => t.Name == Marker)) return 0;

            var netcode = module.AssemblyReferences.FirstOrDefault(r => r.Name == "Unity.Netcode");
            if (netcode == null) return 0;
            var dispatch = new TypeReference("Unity.Netcode", "RpcDispatch", module, netcode);
            var intercept = new MethodReference("Intercept", module.TypeSystem.Boolean, dispatch) { HasThis = false };
            intercept.Parameters.Add(new ParameterDefinition(module.TypeSystem.Object));
            intercept.Parameters.Add(new ParameterDefinition(module.TypeSystem.String));
            intercept.Parameters.Add(new ParameterDefinition(new ArrayType(module.TypeSystem.Object)));

            var woven = 0;
            foreach (var method in module.GetTypes().SelectMany(t => t.Methods).Where(IsRpc))
            {
                Weave(method, module.ImportReference(intercept));
                woven++;
            }

            module.Types.Add(new TypeDefinition("", Marker, TypeAttributes.NotPublic | TypeAttributes.Abstract | TypeAttributes.Sealed, module.TypeSystem.Object));
            module.Write(new WriterParameters { WriteSymbols = hasSymbols });
            Console.WriteLine($"Weaver: {woven} RPC methods in {Path.GetFileName(path)}");
            return 0;
        }

        /// <summary>
        /// Static methods and names without the ServerRpc or ClientRpc suffix are passed over here
        /// without an error, unlike Netcode's code generation, which rejects both.
        /// </summary>
        private static bool IsRpc(MethodDefinition method) =>
            method.HasBody && !method.IsStatic && method.CustomAttributes.Any(a =>
                a.AttributeType.FullName is "Unity.Netcode.ServerRpcAttribute" or "Unity.Netcode.ClientRpcAttribute");

        private static void Weave(MethodDefinition method, MethodReference intercept)
        {
            var il = method.Body.GetILProcessor();
            var first = method.Body.Instructions[0];
            var code = new[]
            {
                il.Create(OpCodes.Ldarg_0),
                il.Create(OpCodes.Ldstr, method.Name),
                il.Create(OpCodes.Ldc_I4, method.Parameters.Count),
                il.Create(OpCodes.Newarr, method.Module.TypeSystem.Object)
            }.ToList();

            foreach (var parameter in method.Parameters)
            {
                code.Add(il.Create(OpCodes.Dup));
                code.Add(il.Create(OpCodes.Ldc_I4, parameter.Index));
                code.Add(il.Create(OpCodes.Ldarg, parameter));
                if (parameter.ParameterType.IsValueType || parameter.ParameterType.IsGenericParameter)
                    code.Add(il.Create(OpCodes.Box, parameter.ParameterType));
                code.Add(il.Create(OpCodes.Stelem_Ref));
            }

            code.Add(il.Create(OpCodes.Call, intercept));
            code.Add(il.Create(OpCodes.Brfalse, first));
            code.Add(il.Create(OpCodes.Ret));
            foreach (var instruction in code) il.InsertBefore(first, instruction);
        }
    }
}
