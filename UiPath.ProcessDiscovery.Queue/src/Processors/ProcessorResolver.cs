/*
 * Finds processor types in plugin assemblies and creates instances of them on request. Each
 * assembly is first read as metadata with Mono.Cecil. Every assembly-level
 * ProcessorDefinitionAttribute names a processor type and whether it runs in a sandbox, and yields
 * a name plus a factory delegate. RegisterProcessorAssembly caches these factories by name, and
 * Resolve uses that cache or rescans the given assembly on a miss. A factory either loads the
 * assembly into the process or builds a ProcessorSandbox writing to a shared log file, which
 * Initialize first moves aside to a numbered name.
 */
namespace UiPath.ProcessDiscovery.Queue.Processors
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Reflection;
    using System.Threading.Tasks;

    using global::TaskMining.Common;
    using global::TaskMining.Common.Extensions;
    using global::TaskMining.Queue.Processors.Sandboxing.Core;

    using Microsoft.Extensions.Logging;

    using Mono.Cecil;

    using UiPath.ProcessDiscovery.Queue.Extensions;
    using UiPath.ProcessDiscovery.Queue.Interfaces;
    using UiPath.ProcessDiscovery.Queue.Interfaces.Attributes;
    using UiPath.ProcessDiscovery.Queue.Settings;

    using IFileInfo = System.IO.Abstractions.IFileInfo;

    public class ProcessorResolver : IQueueService, IProcessorResolver
    {
        private readonly ILoggerFactory _loggerFactory;
        private readonly ILogger<ProcessorResolver> _logger;
        private readonly IFileInfo _sandboxLogFile;

        /// <summary>
        /// Maps processor name to factory. Only RegisterProcessorAssembly fills it and only Resolve
        /// reads it, and the default comparer matches names case-sensitively.
        /// </summary>
        private readonly Dictionary<string, Func<IProcessor>> _knownProcessors =
            new Dictionary<string, Func<IProcessor>>();

        public ProcessorResolver(IQueueSettings settings, ILoggerFactory loggerFactory)
        {
            _loggerFactory = loggerFactory;
            _logger = _loggerFactory.CreateLogger<ProcessorResolver>();
            // Every sandboxed processor writes to Processors/Logs.log under the configured logs
            // directory.
            _sandboxLogFile = settings.LogsDirectory.GetSubDirectory("Processors").GetFile("Logs.log");
        }

        /// <summary>
        /// Moves the previous run's sandbox log aside before any sandbox can write to it, and the
        /// archiving outcome becomes the result of Initialize.
        /// </summary>
        public Result Initialize()
            => Result.Success().Then(ArchiveOldSandboxLogFile);

        public Task<Result> Start()
            => Result.Success();

        public void RegisterProcessorAssembly(string path)
        {
            var resolveTypeResults = ResolveProcessorsInAssembly(path);
            if (resolveTypeResults.IsSuccess)
            {
                foreach (var (name, processorTypeDef, processorResolveFunc) in resolveTypeResults.Value)
                {
                    // Dictionary.Add throws on a name that is already registered, whether from an
                    // earlier assembly or repeated within this one, so the remaining entries of
                    // this loop are then not added.
                    _knownProcessors.Add(name, processorResolveFunc);
                    _logger.LogInformation($"Registered processor '{name}'({processorTypeDef.FullName})");
                }
            }
            else
            {
                // A bad path or an unreadable assembly is only logged here, and nothing is
                // registered from it.
                _logger.LogResultError($"Failed to register processor assembly '{path}'", resolveTypeResults);
            }
        }

        public IProcessor Resolve(string path, string processorName)
        {
            // When a registered name is found, path is ignored. A null name or an unregistered one
            // makes this call scan the assembly at path again, and the result is not cached.
            if (processorName is null || !_knownProcessors.TryGetValue(processorName, out var processorResolver))
            {
                var resolveTypesResult = ResolveProcessorsInAssembly(path);
                if (resolveTypesResult.IsFailure)
                    throw new Exception(
                        $"Couldn't find Processor '{processorName}' in the dll with path '{path}'. {resolveTypesResult.Error}",
                        resolveTypesResult.Exception);

                (string name, TypeDefinition processorTypeDef, Func<IProcessor> resolveProcessor) processor;
                if (processorName is null)
                {
                    // Without a name the assembly must define exactly one processor, so zero
                    // definitions or two or more throw.
                    processor = resolveTypesResult.Value.Count switch
                    {
                        0 => throw new Exception($"Couldn't find processor definitions in the dll with path '{path}'"),
                        1 => resolveTypesResult.Value.First(),
                        _ => throw new Exception($"Found multiple processor definitions in the dll with path '{path}'")
                    };
                }
                else
                {
                    // SingleOrDefault throws if two definitions share the name. When none match it
                    // yields the default tuple, whose null type definition is caught by the next
                    // check.
                    processor = resolveTypesResult.Value.SingleOrDefault(x => x.name == processorName);
                    if (processor.processorTypeDef is null)
                        throw new Exception($"Couldn't find Processor '{processorName}' in the dll with path '{path}'");
                }

                _logger.LogInformation(
                    $"Resolved processor type '{processor.processorTypeDef.Name}' with name '{processor.name}'");
                processorResolver = processor.resolveProcessor;
            }

            // Each call invokes the factory, so every Resolve creates a new processor or sandbox.
            return processorResolver();
        }

        /// <summary>
        /// The path checks run first, and the metadata scan runs only if they succeed.
        /// </summary>
        private Result<IReadOnlyCollection<(string name, TypeDefinition typeDef, Func<IProcessor> resolveSandbox)>> ResolveProcessorsInAssembly(
            string path)
            => Result.Success()
                .Then(() => ValidateDllPath(path))
                .Then(() => LookupProcessorsResolvers(path));

        private Result<IReadOnlyCollection<(string name, TypeDefinition typeDef, Func<IProcessor> resolveSandbox)>> LookupProcessorsResolvers(
                string path)
            => Result.Try<IReadOnlyCollection<(string name, TypeDefinition typeDef, Func<IProcessor> resolveSandbox)>>(() =>
            {
                var processors = new List<(string name, TypeDefinition typeDef, Func<IProcessor> resolveSandbox)>();
                var asmPath = Path.GetFullPath(path);
                // Reads metadata only, without loading the assembly for execution. The definition
                // is disposed when the lambda exits.
                using var asmDef = AssemblyDefinition.ReadAssembly(asmPath);
                if (asmDef.HasCustomAttributes)
                {
                    // Attributes are matched by comparing assembly-qualified names built the same
                    // way on both sides, rather than by Cecil reference identity.
                    var processorDefinitionTypeName = asmDef.MainModule
                        .ImportReference(typeof(ProcessorDefinitionAttribute)).GetAssemblyQualifiedName();
                    var processorNameTypeName = asmDef.MainModule.ImportReference(typeof(ProcessorNameAttribute))
                        .GetAssemblyQualifiedName();

                    foreach (var customAttribute in asmDef.CustomAttributes.Where(x =>
                        x.AttributeType.GetAssemblyQualifiedName() == processorDefinitionTypeName))
                    {
                        var argValues = customAttribute.ConstructorArguments;
                        // Constructor argument positions used here: 1 is the processor type, 2 the
                        // sandbox flag, and 3 the sandbox initializer type, which is read only
                        // when the flag is true.
                        var processorTypeRef = (TypeReference) argValues[1].Value;
                        // A definition is skipped when its processor type's scope is a module
                        // definition other than this assembly's main module.
                        if (processorTypeRef.Scope is ModuleDefinition scope && scope != asmDef.MainModule)
                        {
                            _logger.LogError(
                                $"ProcessorDefinition assigned on processor '{processorTypeRef.FullName}' which located in different assembly");
                            continue;
                        }

                        var processorTypeDef = processorTypeRef.Resolve();

                        var usingSandbox = (bool) argValues[2].Value;
                        var processorSandboxInitializerRef =
                            usingSandbox ? (TypeReference) argValues[3].Value : null;
                        // The initializer must not be scoped to this assembly's main module. If it
                        // is, the processor is logged and skipped.
                        if (processorSandboxInitializerRef is not null
                            && processorSandboxInitializerRef.Scope is ModuleDefinition initAssemblyScope
                            && initAssemblyScope == asmDef.MainModule)
                        {
                            _logger.LogError(
                                $"Processor sandbox initializer, associated with processor '{processorTypeRef.FullName}' must be located in separated assembly");
                            continue;
                        }


                        // The first argument of ProcessorNameAttribute gives the name. If the
                        // attribute is absent or the argument is not a string, the bare type name
                        // is used. SingleOrDefault throws if the attribute appears twice.
                        var processorNameAttr = processorTypeDef.CustomAttributes.SingleOrDefault(x =>
                            x.AttributeType.GetAssemblyQualifiedName() == processorNameTypeName);
                        var processorName = (processorNameAttr?.ConstructorArguments[0].Value as string) ??
                                            processorTypeDef.Name;
                        // The factories capture the absolute path and the type reference, so
                        // loading or sandboxing happens only when a factory is invoked.
                        Func<IProcessor> processorResolver = usingSandbox
                            ? () => ResolveSandboxedProcessor(asmPath, processorTypeRef,
                                processorSandboxInitializerRef)
                            : () => ResolveProcessor(asmPath, processorTypeRef);

                        processors.Add((processorName, processorTypeDef, processorResolver));
                    }
                }

                return processors;
            });

        private IProcessor ResolveProcessor(string asmPath, TypeReference processorTypeRef)
        {
            _logger.LogInformation($"Started loading processor assembly at path '{asmPath}'");
            var asm = Assembly.UnsafeLoadFrom(asmPath);
            _logger.LogInformation(
                $"Finished loading processor assembly at path '{asmPath}', assembly version: '{asm.GetName().Version}'");
            // Looks up the processor type by its full name and creates it through its public
            // parameterless constructor.
            return (IProcessor) Activator.CreateInstance(asm.GetType(processorTypeRef.FullName),
                BindingFlags.Instance | BindingFlags.Public, null, null, null);
        }

        [System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
        private ProcessorSandbox ResolveSandboxedProcessor(string asmPath, TypeReference processorTypeRef,
            TypeReference processorSandboxInitializerTypeRef)
        {
            // Passes the sandbox the assembly's directory, the processor's short name,
            // assembly-qualified names for the processor and the initializer (null if none was
            // given), and the shared log path.
            return new ProcessorSandbox(Path.GetDirectoryName(asmPath),
                processorTypeRef.Name,
                processorTypeRef.GetAssemblyQualifiedName(), processorSandboxInitializerTypeRef
                    ?.GetAssemblyQualifiedName(),
                _sandboxLogFile.FullName,
                _loggerFactory);
        }

        private Result ArchiveOldSandboxLogFile()
            => Result.Try(() =>
                {
                    // On a first run there is nothing to archive.
                    if (!_sandboxLogFile.Exists)
                        return;

                    // The new index is one above the highest existing archive. With Logs.0.log and
                    // Logs.2.log present, "Logs.2".Substring(5) gives 2, plus 1 is 3, so the file
                    // becomes Logs.3.log. With no archives, FirstOrDefault gives 0. A matching
                    // file whose middle part is not an integer makes int.Parse throw.
                    var archivedIdx = _sandboxLogFile
                        .Directory
                        .EnumerateFiles("Logs.*.log")
                        .Select(x => Path.GetFileNameWithoutExtension(x.Name))
                        .Select(x => int.Parse(x.Substring(5)) + 1)
                        .OrderByDescending(x => x)
                        .FirstOrDefault();

                    _sandboxLogFile.MoveTo(_sandboxLogFile.Directory.GetFile($"Logs.{archivedIdx}.log").FullName);
                },
                "Failed to archive old sandbox logs file");

        private static Result ValidateDllPath(string path)
        {
            if (path.Replace('/', '\\').StartsWith("\\\\") || path.StartsWith("file://") || path.StartsWith("smb://"))
            {
                var error = "Couldn't load assembly as we do not allow to load it from a non-trusted location!";
                return Result.Failure(error);
            }

            // A relative path is checked against the current directory, the same base that
            // Path.GetFullPath uses later.
            if (!File.Exists(path))
            {
                var error = $"No assembly file '{path}' found";
                return Result.Failure(error);
            }

            return Result.Success();
        }
    }
}
