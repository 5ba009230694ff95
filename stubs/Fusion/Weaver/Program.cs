// Replacement for Fusion's weaver (not Fusion's code): rewrites a built game assembly in place. A [Networked]
// property reads and writes NetworkBehaviour.__Get/__Set under its name; an [Rpc] method first asks
// NetworkBehaviour.__Rpc, which sends the call and tells whether the body runs on this copy.
// Usage: Weaver GAME.dll Fusion.dll
using System.Linq;
using Mono.Cecil;
using Mono.Cecil.Cil;

public static class Program
{
    public static void Main(string[] args)
    {
        using ModuleDefinition module = ModuleDefinition.ReadModule(args[0], new ReaderParameters { ReadWrite = true, ReadSymbols = true });
        if (module.GetType("<FusionWoven>") != null)
            return;
        TypeDefinition behaviour = ModuleDefinition.ReadModule(args[1]).GetType("Fusion.NetworkBehaviour");
        MethodReference Import(string name) => module.ImportReference(behaviour.Methods.First(m => m.Name == name));
        MethodReference get = Import("__Get"), set = Import("__Set"), rpc = Import("__Rpc");

        foreach (TypeDefinition type in module.GetTypes().ToList())
        {
            foreach (PropertyDefinition p in type.Properties.Where(p => Has(p, "NetworkedAttribute")))
            {
                Rewrite(p.GetMethod, il => il.Emit(OpCodes.Call, Generic(get, p.PropertyType)), p.Name);
                if (p.SetMethod != null)
                    Rewrite(p.SetMethod, il => { il.Emit(OpCodes.Ldarg_1); il.Emit(OpCodes.Call, Generic(set, p.PropertyType)); }, p.Name);
            }
            foreach (MethodDefinition m in type.Methods.Where(m => Has(m, "RpcAttribute")))
            {
                ILProcessor il = m.Body.GetILProcessor();
                Instruction first = m.Body.Instructions[0];
                il.InsertBefore(first, il.Create(OpCodes.Ldarg_0));
                il.InsertBefore(first, il.Create(OpCodes.Ldstr, m.Name));
                il.InsertBefore(first, il.Create(OpCodes.Ldc_I4, m.Parameters.Count));
                il.InsertBefore(first, il.Create(OpCodes.Newarr, module.TypeSystem.Object));
                foreach (ParameterDefinition parameter in m.Parameters)
                {
                    il.InsertBefore(first, il.Create(OpCodes.Dup));
                    il.InsertBefore(first, il.Create(OpCodes.Ldc_I4, parameter.Index));
                    il.InsertBefore(first, il.Create(OpCodes.Ldarg, parameter));
                    if (parameter.ParameterType.IsValueType)
                        il.InsertBefore(first, il.Create(OpCodes.Box, parameter.ParameterType));
                    il.InsertBefore(first, il.Create(OpCodes.Stelem_Ref));
                }
                il.InsertBefore(first, il.Create(OpCodes.Call, rpc));
                il.InsertBefore(first, il.Create(OpCodes.Brtrue, first));
                il.InsertBefore(first, il.Create(OpCodes.Ret));
            }
        }
        module.Types.Add(new TypeDefinition("", "<FusionWoven>", TypeAttributes.NotPublic | TypeAttributes.Abstract | TypeAttributes.Sealed, module.TypeSystem.Object));
        module.Write(new WriterParameters { WriteSymbols = true });
    }

    static bool Has(ICustomAttributeProvider member, string attribute) => member.CustomAttributes.Any(a => a.AttributeType.Name == attribute);

    static MethodReference Generic(MethodReference method, TypeReference argument)
    {
        GenericInstanceMethod instance = new GenericInstanceMethod(method);
        instance.GenericArguments.Add(argument);
        return instance;
    }

    /// <summary>Replaces the body with: this.ACCESS("name", ...); return.</summary>
    static void Rewrite(MethodDefinition method, System.Action<ILProcessor> access, string name)
    {
        method.Body.Instructions.Clear();
        method.Body.Variables.Clear();
        method.Body.ExceptionHandlers.Clear();
        method.DebugInformation.SequencePoints.Clear();
        ILProcessor il = method.Body.GetILProcessor();
        il.Emit(OpCodes.Ldarg_0);
        il.Emit(OpCodes.Ldstr, name);
        access(il);
        il.Emit(OpCodes.Ret);
    }
}
