using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using Mono.Cecil;
using Xunit.Abstractions;
using Xunit.Sdk;

[assembly: Xunit.TestFramework("Paprika.Tests.WpfTypes", "Paprika.Tests")]

namespace Paprika.Tests
{
    /// <summary>
    /// Mono has no WPF, so the program's types that derive from or hold WPF types do not load, and
    /// Entity Framework, which looks at every type of the entities' assembly, cannot build the
    /// database model. Before any test runs, this test framework answers Mono's requests for
    /// PresentationCore and PresentationFramework with copies of their reference assemblies (in
    /// wpf/ beside the tests) that keep each type's name, kind, base and WPF interfaces and no
    /// member: the program's types load, and no WPF code can run. Where WPF exists, it is never asked.
    /// </summary>
    public class WpfTypes : XunitTestFramework
    {
        private static readonly string[] Names = { "PresentationCore", "PresentationFramework" };
        private static readonly Dictionary<string, Assembly> Built = new Dictionary<string, Assembly>();

        public WpfTypes(IMessageSink messageSink)
            : base(messageSink)
        {
            AppDomain.CurrentDomain.AssemblyResolve -= Resolve;
            AppDomain.CurrentDomain.AssemblyResolve += Resolve;
        }

        private static Assembly Resolve(object sender, ResolveEventArgs e)
        {
            var name = new AssemblyName(e.Name).Name;
            lock (Built)
            {
                if (!Built.ContainsKey(name) && Array.IndexOf(Names, name) >= 0)
                    Built[name] = Assembly.Load(TypesOnly(name));
                return Built.ContainsKey(name) ? Built[name] : null;
            }
        }

        private static byte[] TypesOnly(string name)
        {
            var source = AssemblyDefinition.ReadAssembly(Path.Combine(Path.GetDirectoryName(typeof(WpfTypes).Assembly.Location), "wpf", name + ".dll"));
            var copy = AssemblyDefinition.CreateAssembly(new AssemblyNameDefinition(name, source.Name.Version) { PublicKey = source.Name.PublicKey }, name, ModuleKind.Dll);
            var module = copy.MainModule;
            var copies = new Dictionary<TypeDefinition, TypeDefinition>();
            Action<TypeDefinition, TypeDefinition> add = null;
            add = (type, outer) =>
            {
                var c = new TypeDefinition(type.Namespace, type.Name, type.Attributes);
                foreach (var parameter in type.GenericParameters)
                    c.GenericParameters.Add(new GenericParameter(parameter.Name, c));
                copies[type] = c;
                if (outer == null)
                    module.Types.Add(c);
                else
                    outer.NestedTypes.Add(c);
                foreach (var nested in type.NestedTypes)
                    add(nested, c);
            };
            foreach (var type in source.MainModule.Types)
                if (type.Name != "<Module>")
                    add(type, null);

            Func<TypeReference, TypeReference> reference = null;
            reference = r =>
            {
                var generic = r as GenericInstanceType;
                if (generic != null)
                {
                    var instance = new GenericInstanceType(reference(generic.ElementType));
                    foreach (var argument in generic.GenericArguments)
                        instance.GenericArguments.Add(argument is GenericParameter ? argument : reference(argument));
                    return instance;
                }
                var definition = r as TypeDefinition;
                return definition != null ? copies[definition] : module.ImportReference(r);
            };
            foreach (var pair in copies)
            {
                var type = pair.Key;
                if (type.BaseType != null)
                    pair.Value.BaseType = reference(type.BaseType);
                if (type.IsEnum)
                    foreach (var field in type.Fields)
                    {
                        var value = new FieldDefinition(field.Name, field.Attributes, field.HasConstant ? (TypeReference)pair.Value : module.ImportReference(field.FieldType));
                        if (field.HasConstant)
                            value.Constant = field.Constant;
                        pair.Value.Fields.Add(value);
                    }
                // Interfaces from elsewhere would want their members implemented.
                foreach (var implemented in type.Interfaces)
                    if (implemented.InterfaceType is TypeDefinition)
                        pair.Value.Interfaces.Add(new InterfaceImplementation(reference(implemented.InterfaceType)));
            }
            var stream = new MemoryStream();
            copy.Write(stream);
            return stream.ToArray();
        }
    }
}
