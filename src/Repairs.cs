/*
 * Rewrites a loaded target assembly with Mono.Cecil so that its compiled calls and field loads
 * match the signatures in a second, current game assembly. The constructor adds a static holder
 * type to the target module. Forward builds one static wrapper there per old call target; the
 * wrapper adapts the arguments, supplies parameters the new method added and converts the result
 * back, and RewriteCalls points matching call sites at these wrappers. Teleport, Terrain and
 * Creature each apply a fixed set of rewrites and check fixed occurrence counts, throwing
 * InvalidOperationException when a signature or count differs. The wrapper cache belongs to the
 * instance, so rewrites run through one instance share wrappers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Mono.Cecil;
using Mono.Cecil.Cil;

namespace ValheimThreeCompatibility;

internal sealed class Repairs {
  private readonly ModuleDefinition mod;
  private readonly ModuleDefinition game;
  private readonly TypeDefinition bridges;
  /// <summary>
  /// Keyed by the old target's full name. Every call site of the same old method reuses one
  /// wrapper, and the map's size numbers new wrapper names Forward0, Forward1 and so on.
  /// </summary>
  private readonly Dictionary<string, MethodDefinition> forwards = new();

  public Repairs(
    AssemblyDefinition target,
    AssemblyDefinition currentGame
  ) {
    mod = target.MainModule;
    game = currentGame.MainModule;
    // Abstract plus sealed is how a static class appears in metadata. The holder lives in the
    // target module, so rewritten calls resolve inside that assembly.
    bridges = new TypeDefinition(
      "ValheimThreeCompatibility.Generated",
      "GameApi",
      TypeAttributes.Abstract | TypeAttributes.Sealed,
      mod.TypeSystem.Object
    );
    // Once added, the holder is visible to AllTypes, which is why Methods filters it out.
    mod.Types.Add(bridges);
  }

  /// <summary>
  /// Yields each type before its nested types, depth first, so nested patch classes are reached
  /// too.
  /// </summary>
  private static IEnumerable<TypeDefinition> AllTypes(IEnumerable<TypeDefinition> types) {
    foreach (TypeDefinition t in types) {
      yield return t;
      foreach (TypeDefinition n in AllTypes(t.NestedTypes)) yield return n;
    }
  }

  /// <summary>
  /// ToArray takes a snapshot, so wrappers that Forward adds to the holder during a rewrite never
  /// join the walk. Excluding the holder also keeps generated wrapper bodies from being rewritten
  /// themselves.
  /// </summary>
  private IEnumerable<MethodDefinition> Methods() {
    return AllTypes(mod.Types)
      .Where(t => t != bridges)
      .SelectMany(t => t.Methods)
      .Where(m => m.HasBody)
      .ToArray();
  }

  /// <summary>
  /// Single throws when the name is absent or appears more than once. Nested types use '/' in
  /// FullName, as in the names Creature passes.
  /// </summary>
  private TypeDefinition Type(string name) {
    return AllTypes(mod.Types).Single(t => t.FullName == name);
  }

  private TypeDefinition GameType(string name) {
    return game.GetType(name) ?? throw new InvalidOperationException($"Missing game type {name}");
  }

  /// <summary>
  /// Matches by name and parameter count only, so two overloads with equal counts make Single
  /// throw.
  /// </summary>
  private MethodDefinition GameMethod(string type, string name, int count) {
    return GameType(type).Methods.Single(m =>
      m.Name == name && m.Parameters.Count == count
    );
  }

  private static void Require(bool condition, string message) {
    if (!condition) throw new InvalidOperationException(message);
  }

  private MethodReference Import(MethodReference method) {
    return mod.ImportReference(method);
  }

  private FieldReference Import(FieldReference field) {
    return mod.ImportReference(field);
  }

  /// <summary>
  /// Produces a static method with the old signature that calls the current method. For instance
  /// methods the receiver becomes parameter 0, so a call or callvirt to the old method can become a
  /// plain call to the wrapper with the same stack contents.
  /// </summary>
  private MethodDefinition Forward(
    MethodReference old,
    MethodDefinition current
  ) {
    // Runs before the cache lookup, so the static/instance check applies on every request.
    Require(old.HasThis == current.HasThis, $"Changed instance/static contract: {old.FullName}");
    if (forwards.TryGetValue(old.FullName, out MethodDefinition cached)) return cached;
    // The wrapper returns the old return type, so code after the rewritten call sees the type it
    // was compiled against.
    var wrapper = new MethodDefinition(
      "Forward" + forwards.Count,
      MethodAttributes.Public | MethodAttributes.Static,
      mod.ImportReference(old.ReturnType)
    );
    bridges.Methods.Add(wrapper);
    forwards.Add(old.FullName, wrapper);
    if (old.HasThis) {
      wrapper.Parameters.Add(new ParameterDefinition(
        "instance",
        ParameterAttributes.None,
        mod.ImportReference(old.DeclaringType)
      ));
    }
    foreach (ParameterDefinition parameter in old.Parameters) {
      wrapper.Parameters.Add(new ParameterDefinition(
        parameter.Name,
        ParameterAttributes.None,
        mod.ImportReference(parameter.ParameterType)
      ));
    }
    var il = wrapper.Body.GetILProcessor();
    // Shifts old parameter i to wrapper slot i + 1 when slot 0 holds the receiver.
    int offset = old.HasThis ? 1 : 0;
    // FindSectorObjects went from five parameters to four. Wrapper slots are instance, p0..p4. The
    // emitted code pushes the instance, then Vector2s(p0), then SimulationDistance(p1, p2, false),
    // then p3 and p4.
    if (old.DeclaringType.FullName == "ZDOMan" &&
        old.Name == "FindSectorObjects") {
      Require(
        old.HasThis &&
        old.Parameters.Count == 5 &&
        current.Parameters.Count == 4,
        "Unexpected sector query contract"
      );
      Require(
        current.Parameters[0].ParameterType.FullName == "Vector2s" &&
        current.Parameters[1].ParameterType.FullName == "SimulationDistance" &&
        current.Parameters[2].ParameterType.FullName ==
          old.Parameters[3].ParameterType.FullName &&
        current.Parameters[3].ParameterType.FullName ==
          old.Parameters[4].ParameterType.FullName,
        "Changed sector query parameter types"
      );
      il.Emit(OpCodes.Ldarg, wrapper.Parameters[0]);
      il.Emit(OpCodes.Ldarg, wrapper.Parameters[1]);
      TypeDefinition sector = current.Parameters[0].ParameterType.Resolve();
      il.Emit(
        OpCodes.Newobj,
        Import(sector.Methods.Single(m =>
          m.IsConstructor &&
          m.Parameters.Count == 1 &&
          m.Parameters[0].ParameterType.FullName == "Vector2i"
        ))
      );
      il.Emit(OpCodes.Ldarg, wrapper.Parameters[2]);
      il.Emit(OpCodes.Ldarg, wrapper.Parameters[3]);
      // The constant false fills SimulationDistance's third argument, which the check below
      // requires to declare false as its default.
      il.Emit(OpCodes.Ldc_I4_0);
      MethodDefinition simulation = current.Parameters[1].ParameterType.Resolve().Methods
        .Single(m => m.IsConstructor && m.Parameters.Count == 3);
      Require(
        simulation.Parameters[2].HasConstant &&
        Equals(simulation.Parameters[2].Constant, false),
        "Unexpected SimulationDistance default"
      );
      il.Emit(OpCodes.Newobj, Import(simulation));
      il.Emit(OpCodes.Ldarg, wrapper.Parameters[4]);
      il.Emit(OpCodes.Ldarg, wrapper.Parameters[5]);
      il.Emit(OpCodes.Callvirt, Import(current));
      il.Emit(OpCodes.Ret);
      return wrapper;
    }
    // General path: each old argument goes to the same position in the current method, and any
    // extra trailing parameters are filled by the loop below.
    Require(current.Parameters.Count >= old.Parameters.Count, $"Removed API parameters: {old.FullName}");
    if (old.HasThis) il.Emit(OpCodes.Ldarg, wrapper.Parameters[0]);
    for (int i = 0; i < old.Parameters.Count; i++) {
      il.Emit(OpCodes.Ldarg, wrapper.Parameters[i + offset]);
      string oldType = old.Parameters[i].ParameterType.FullName;
      string newType = current.Parameters[i].ParameterType.FullName;
      // The only allowed type change is Vector2i to Vector2s. The Vector2s constructor that takes
      // a Vector2i consumes the loaded argument and leaves the converted value in its place.
      if (oldType != newType) {
        Require(
          oldType == "Vector2i" && newType == "Vector2s",
          $"Unsupported parameter conversion {old.FullName}"
        );
        TypeDefinition sector = current.Parameters[i].ParameterType.Resolve();
        il.Emit(
          OpCodes.Newobj,
          Import(sector.Methods.Single(m =>
            m.IsConstructor &&
            m.Parameters.Count == 1 &&
            m.Parameters[0].ParameterType.FullName == "Vector2i"
          ))
        );
      }
    }
    // Parameters the current method adds get fixed values. A Boolean whose declared default is
    // false gets false, and an optional ZDOID gets a zero-initialised value. Any other added
    // parameter throws instead of guessing a value.
    for (int i = old.Parameters.Count; i < current.Parameters.Count; i++) {
      ParameterDefinition parameter = current.Parameters[i];
      if (parameter.ParameterType.FullName == "System.Boolean" &&
          parameter.HasConstant && Equals(parameter.Constant, false)) {
        il.Emit(OpCodes.Ldc_I4_0);
      } else if (parameter.ParameterType.FullName == "ZDOID" && parameter.IsOptional) {
        var local = new VariableDefinition(mod.ImportReference(parameter.ParameterType));
        wrapper.Body.Variables.Add(local);
        // The local holding the default ZDOID is declared zero-initialised, and initobj clears it
        // again before it is loaded.
        wrapper.Body.InitLocals = true;
        il.Emit(OpCodes.Ldloca, local);
        il.Emit(OpCodes.Initobj, local.VariableType);
        il.Emit(OpCodes.Ldloc, local);
      } else {
        throw new InvalidOperationException(
          $"No reviewed default for {current.FullName} parameter {parameter.Name}"
        );
      }
    }
    // Static targets use call. Instance targets use callvirt on the receiver that was loaded from
    // parameter 0.
    il.Emit(current.HasThis ? OpCodes.Callvirt : OpCodes.Call, Import(current));
    // A Vector2s result is stored in a local. Its x and y fields are read through the local's
    // address, and Vector2i is rebuilt with its two-Int32 constructor.
    if (old.ReturnType.FullName != current.ReturnType.FullName) {
      Require(
        old.ReturnType.FullName == "Vector2i" &&
        current.ReturnType.FullName == "Vector2s",
        $"Unsupported result conversion {old.FullName}"
      );
      var local = new VariableDefinition(mod.ImportReference(current.ReturnType));
      wrapper.Body.Variables.Add(local);
      wrapper.Body.InitLocals = true;
      TypeDefinition sector = current.ReturnType.Resolve();
      il.Emit(OpCodes.Stloc, local);
      il.Emit(OpCodes.Ldloca, local);
      il.Emit(OpCodes.Ldfld, Import(sector.Fields.Single(f => f.Name == "x")));
      il.Emit(OpCodes.Ldloca, local);
      il.Emit(OpCodes.Ldfld, Import(sector.Fields.Single(f => f.Name == "y")));
      il.Emit(
        OpCodes.Newobj,
        Import(old.ReturnType.Resolve().Methods.Single(m =>
          m.IsConstructor &&
          m.Parameters.Count == 2 &&
          m.Parameters.All(p => p.ParameterType.FullName == "System.Int32")
        ))
      );
    }
    il.Emit(OpCodes.Ret);
    return wrapper;
  }

  /// <summary>
  /// Returns the number of call sites changed, not the number of wrappers built. The chooser
  /// returns null to leave a call alone. Newobj and other opcodes with method operands are skipped.
  /// </summary>
  private int RewriteCalls(
    Func<MethodReference, MethodDefinition> choose
  ) {
    int changed = 0;
    foreach (MethodDefinition method in Methods()) {
      foreach (Instruction instruction in method.Body.Instructions) {
        if (instruction.Operand is not MethodReference target) continue;
        if (instruction.OpCode != OpCodes.Call &&
            instruction.OpCode != OpCodes.Callvirt) {
          continue;
        }
        MethodDefinition replacement = choose(target);
        if (replacement is null) continue;
        // Changing the opcode and operand in place keeps any branch that targets this instruction
        // valid. The wrapper is static, so call replaces callvirt.
        instruction.OpCode = OpCodes.Call;
        instruction.Operand = Forward(target, replacement);
        changed++;
      }
    }
    return changed;
  }

  /// <summary>
  /// Maps the four-parameter Character.Message to the five-parameter one; Forward's default rules
  /// fill the fifth parameter. The scan covers the whole module, so each caller's expected count is
  /// a module-wide total.
  /// </summary>
  private int MessageCalls() {
    return RewriteCalls(r =>
      r.DeclaringType.FullName == "Character" && r.Name == "Message" && r.Parameters.Count == 4
        ? GameMethod("Character", "Message", 5)
        : null
    );
  }

  /// <summary>
  /// Redirects the Vector2i-based zone and sector calls to their Vector2s counterparts, leaving
  /// every other call untouched.
  /// </summary>
  public void Teleport() {
    int calls = RewriteCalls(r => {
      if (r.DeclaringType.FullName == "ZoneSystem" &&
          r.Name == "GetZone" &&
          r.ReturnType.FullName == "Vector2i") {
        return GameMethod("ZoneSystem", "GetZone", 1);
      }
      if (r.DeclaringType.FullName == "ZoneSystem" &&
          r.Name == "IsZoneLoaded" &&
          r.Parameters[0].ParameterType.FullName == "Vector2i") {
        return GameType("ZoneSystem").Methods.Single(m =>
          m.Name == "IsZoneLoaded" &&
          m.Parameters.Count == 1 &&
          m.Parameters[0].ParameterType.FullName == "Vector2s"
        );
      }
      if (r.DeclaringType.FullName == "ZDOMan" &&
          r.Name == "FindSectorObjects" &&
          r.Parameters[0].ParameterType.FullName == "Vector2i") {
        return GameMethod("ZDOMan", "FindSectorObjects", 4);
      }
      return null;
    });
    // Throws unless exactly three sites were found. The module has already been modified at that
    // point.
    Require(calls == 3, $"QuickTeleport expected three sector API calls, found {calls}");
  }

  /// <summary>
  /// Harmony binds prefix parameters by name. So a new prefix named PaintClearedPrefix is built
  /// with __instance and the current PaintCleared parameter names, and it unpacks the settings
  /// object into the old prefix's arguments.
  /// </summary>
  public void Terrain() {
    TypeDefinition settingsPatch = Type("TerrainTools.Helpers.PreciseTerrainModifier");
    MethodDefinition old = settingsPatch.Methods.Single(m => m.Name == "PaintClearedPrefix");
    Require(
      old.Parameters.Count == 5 &&
      old.Parameters[2].ParameterType.FullName == "System.Single",
      "Unexpected terrain prefix signature"
    );
    MethodDefinition current = GameMethod("TerrainComp", "PaintCleared", 3);
    TypeDefinition settings = current.Parameters[2].ParameterType.Resolve();
    Require(
      current.Parameters[0].ParameterType.FullName == old.Parameters[1].ParameterType.FullName &&
      settings.FullName == "TerrainOp/Settings",
      "Changed terrain paint contract"
    );
    // Rejects patch attributes that carry array arguments, such as an explicit argument-type list,
    // before the attributes are moved to the adapter.
    Require(
      !old.CustomAttributes
        .Where(a => a.AttributeType.FullName == "HarmonyLib.HarmonyPatch")
        .Any(a => a.ConstructorArguments.Any(v => v.Type.IsArray)),
      "Unexpected explicit terrain patch argument list"
    );
    // Renaming frees the name for the adapter, while the old body stays in place and is called
    // from it.
    old.Name = "PaintClearedLegacy141";
    var adapter = new MethodDefinition(
      "PaintClearedPrefix",
      old.Attributes,
      mod.TypeSystem.Boolean
    );
    // The attributes are moved, not copied, so only the adapter carries them. ToArray lets removal
    // happen while iterating.
    foreach (var attribute in old.CustomAttributes.ToArray()) {
      adapter.CustomAttributes.Add(attribute);
      old.CustomAttributes.Remove(attribute);
    }
    adapter.Parameters.Add(new ParameterDefinition(
      "__instance",
      ParameterAttributes.None,
      old.Parameters[0].ParameterType
    ));
    adapter.Parameters.Add(new ParameterDefinition(
      current.Parameters[0].Name,
      ParameterAttributes.None,
      old.Parameters[1].ParameterType
    ));
    adapter.Parameters.Add(new ParameterDefinition(
      current.Parameters[2].Name,
      ParameterAttributes.None,
      mod.ImportReference(settings)
    ));
    settingsPatch.Methods.Add(adapter);
    ILProcessor il = adapter.Body.GetILProcessor();
    // Arguments 0 and 1 pass straight through. Then m_paintRadius, m_paintType and
    // m_paintHeightCheck are read from the settings argument into old parameters 2, 3 and 4, each
    // checked against that parameter's type.
    il.Emit(OpCodes.Ldarg_0);
    il.Emit(OpCodes.Ldarg_1);
    int parameter = 2;
    foreach (string name in new[] { "m_paintRadius", "m_paintType", "m_paintHeightCheck" }) {
      FieldDefinition field = settings.Fields.Single(f => f.Name == name);
      Require(
        field.FieldType.FullName == old.Parameters[parameter++].ParameterType.FullName,
        $"Changed terrain settings field {name}"
      );
      il.Emit(OpCodes.Ldarg_2);
      il.Emit(OpCodes.Ldfld, Import(field));
    }
    // The old method's result becomes the adapter's Boolean result.
    il.Emit(OpCodes.Call, old);
    il.Emit(OpCodes.Ret);
    // The message rewrite runs only after the adapter exists.
    Require(MessageCalls() == 1, "Expected one terrain message API call");
  }

  public void Creature() {
    int everybody = 0;
    // Loads of Everybody compiled as ldsfld in the target are replaced with ldc.i8 of the current
    // game's literal value. The long check makes the cast at the replacement succeed.
    FieldDefinition broadcast = GameType("ZRoutedRpc").Fields.Single(f => f.Name == "Everybody");
    Require(
      broadcast.IsLiteral && broadcast.Constant is long,
      "Unexpected RPC broadcast constant"
    );
    foreach (MethodDefinition method in Methods()) {
      foreach (Instruction instruction in method.Body.Instructions) {
        if (instruction.OpCode == OpCodes.Ldsfld &&
            instruction.Operand is FieldReference field &&
            field.FullName == "System.Int64 ZRoutedRpc::Everybody") {
          instruction.OpCode = OpCodes.Ldc_I8;
          instruction.Operand = (long)broadcast.Constant;
          everybody++;
        }
      }
    }
    Require(everybody == 5, "Expected five embedded broadcast constant loads");
    Require(MessageCalls() == 4, "Expected four creature message calls");
    int calls = RewriteCalls(r => {
      if (r.DeclaringType.FullName == "ZDO" && r.Name == "GetSector" &&
          r.ReturnType.FullName == "Vector2i") return GameMethod("ZDO", "GetSector", 0);
      if (r.DeclaringType.FullName == "ZoneSystem" && r.Name == "GetZonePos" &&
          r.Parameters[0].ParameterType.FullName == "Vector2i")
        return GameMethod("ZoneSystem", "GetZonePos", 1);
      if (r.DeclaringType.FullName == "EffectList" && r.Name == "Create" && r.Parameters.Count == 5)
        return GameMethod("EffectList", "Create", 6);
      if (r.DeclaringType.FullName == "Inventory" && r.Name == "Changed" && r.Parameters.Count == 0)
        return GameMethod("Inventory", "Changed", 2);
      return null;
    });
    // Thirteen sites in total across the four rules above.
    Require(calls == 13, $"Expected thirteen creature sector/effect/inventory API calls, found {calls}");
    int minimap = 0;
    foreach (MethodDefinition method in Methods()) {
      // ToArray is needed because InsertAfter adds to the instruction list during the walk.
      foreach (Instruction instruction in method.Body.Instructions.ToArray()) {
        if (instruction.Operand is not FieldReference noForest ||
            noForest.DeclaringType.FullName != "Minimap" ||
            noForest.Name != "noForest") continue;
        Require(instruction.OpCode == OpCodes.Ldfld, "Unexpected minimap color access");
        FieldDefinition current = GameType("Minimap").Fields.Single(x => x.Name == "s_noForestColor");
        Require(
          current.IsStatic &&
          current.FieldType.FullName == "UnityEngine.Color",
          "Minimap replacement must be static Color"
        );
        // The instance field load becomes a pop that discards the Minimap object already on the
        // stack, followed by a load of the static colour field. Reusing the instruction keeps
        // branch targets valid.
        instruction.OpCode = OpCodes.Pop;
        instruction.Operand = null;
        method.Body.GetILProcessor().InsertAfter(
          instruction,
          Instruction.Create(OpCodes.Ldsfld, Import(current))
        );
        minimap++;
      }
    }
    Require(minimap == 1, "Expected one minimap color access");
    // The two multiplier upgrades differ only in names and overload size. The module then goes to
    // BossLevelPatcher.PatchBoss.
    UpgradeMultiplier(
      "CreatureLevelControl.ItemControl/PatchCookingStationItemMultiplier",
      "multiplyItemSpawn",
      "CookingStation",
      "SpawnItem",
      4,
      "cheated"
    );
    UpgradeMultiplier(
      "CreatureLevelControl.ItemControl/PatchCraftingMultiplier",
      "multiplyItemAdd",
      "Inventory",
      "AddItem",
      10,
      "pickedUp"
    );
    BossLevelPatcher.PatchBoss(mod);
  }

  /// <summary>
  /// Makes the helper's single call to the old game overload call the newer overload with newCount
  /// parameters. It appends Boolean parameters to the helper and passes them as the extra
  /// arguments. It then rebuilds the type's static constructor to store MethodInfo objects for the
  /// current game method and for the helper.
  /// </summary>
  private void UpgradeMultiplier(
    string typeName,
    string helperName,
    string gameType,
    string gameName,
    int newCount,
    string parameterName
  ) {
    TypeDefinition type = Type(typeName);
    MethodDefinition inject = type.Methods.Single(m => m.Name == helperName);
    // The String first parameter selects the overload among same-named methods of that size.
    MethodDefinition current = GameType(gameType).Methods.Single(m =>
      m.Name == gameName &&
      m.Parameters.Count == newCount &&
      m.Parameters[0].ParameterType.FullName == "System.String"
    );
    bool isInventory = gameType == "Inventory";
    Require(
      string.Join(",", current.Parameters.Select(p => p.ParameterType.FullName)) ==
      (isInventory
        ? "System.String,System.Int32,System.Int32,System.Int32,System.Int64,System.String,Vector2i,System.Boolean,System.Boolean,System.Boolean"
        : "System.String,System.Int32,UnityEngine.Vector3,System.Boolean"),
      "Unexpected multiplier API signature"
    );
    Require(inject.Parameters.Count == (isInventory ? 8 : 4), "Unexpected multiplier wrapper arity");
    var wrapperParameters = new List<ParameterDefinition>();
    if (isInventory) {
      // The helper's eighth parameter, loaded by exactly one ldarg.s, is renamed and retyped to
      // the current method's seventh parameter type. The three appended Booleans then supply
      // AddItem's eighth to tenth arguments.
      ParameterDefinition tail = inject.Parameters[7];
      Require(
        inject.Body.Instructions.Count(i => i.OpCode == OpCodes.Ldarg_S && i.Operand == tail) == 1,
        "Unexpected crafting tail use"
      );
      tail.Name = "position";
      tail.ParameterType = mod.ImportReference(current.Parameters[6].ParameterType);
      foreach (string name in new[] { "cheated", "pickedUp", "dropIfFullInv" }) {
        var added = new ParameterDefinition(name, ParameterAttributes.None, mod.TypeSystem.Boolean);
        inject.Parameters.Add(added);
        wrapperParameters.Add(added);
      }
    } else {
      // CookingStation.SpawnItem goes from three to four parameters, so one Boolean is appended.
      var added = new ParameterDefinition(parameterName, ParameterAttributes.None, mod.TypeSystem.Boolean);
      inject.Parameters.Add(added);
      wrapperParameters.Add(added);
    }
    int patched = 0;
    foreach (Instruction instruction in inject.Body.Instructions.ToArray()) {
      if (instruction.Operand is not MethodReference target ||
          target.DeclaringType.FullName != gameType ||
          target.Name != gameName) continue;
      Require(target.Parameters.Count == (isInventory ? 7 : 3), "Unexpected multiplier call");
      // The call instruction itself becomes the load of the first added parameter, and the
      // remaining loads and the new call follow it. For Inventory this gives: ldarg cheated, ldarg
      // pickedUp, ldarg dropIfFullInv, call AddItem with ten parameters.
      OpCode original = instruction.OpCode;
      instruction.OpCode = OpCodes.Ldarg;
      instruction.Operand = wrapperParameters[0];
      ILProcessor il = inject.Body.GetILProcessor();
      Instruction last = instruction;
      foreach (ParameterDefinition added in wrapperParameters.Skip(1)) {
        Instruction load = Instruction.Create(OpCodes.Ldarg, added);
        il.InsertAfter(last, load);
        last = load;
      }
      il.InsertAfter(last, Instruction.Create(original, Import(current)));
      patched++;
    }
    Require(patched == 1, "Expected one multiplier output call");

    MethodDefinition cctor = type.Methods.Single(m => m.IsConstructor && m.IsStatic);
    // The body is replaced wholesale, so the constructor must contain exactly the two static
    // stores that the new body recreates.
    Require(
      cctor.Body.Instructions.Count(i => i.OpCode == OpCodes.Stsfld) == 2,
      "Unexpected multiplier initializer side effects"
    );
    cctor.Body = new MethodBody(cctor);
    ILProcessor setup = cctor.Body.GetILProcessor();
    // MethodBase and MethodInfo are found in the target module's core library, so the imported
    // references match what the target already uses.
    ModuleDefinition core = mod.AssemblyResolver.Resolve((AssemblyNameReference)mod.TypeSystem.CoreLibrary).MainModule;
    MethodReference getFromHandle = mod.ImportReference(
      core.GetType("System.Reflection.MethodBase").Methods.Single(m =>
        m.Name == "GetMethodFromHandle" && m.Parameters.Count == 1
      )
    );
    TypeReference methodInfo = mod.ImportReference(core.GetType("System.Reflection.MethodInfo"));
    FieldDefinition spawner = type.Fields.Single(
      f => f.Name == (isInventory ? "ItemAdder" : "ItemSpawner")
    );
    FieldDefinition multiplier = type.Fields.Single(
      f => f.Name == (isInventory ? "ItemAddMultiplier" : "ItemSpawnMultiplier")
    );
    // ldtoken plus GetMethodFromHandle yields a MethodBase. It is cast to MethodInfo and stored
    // first for the game method, then for the rewritten helper.
    setup.Emit(OpCodes.Ldtoken, Import(current));
    setup.Emit(OpCodes.Call, getFromHandle);
    setup.Emit(OpCodes.Castclass, methodInfo);
    setup.Emit(OpCodes.Stsfld, spawner);
    setup.Emit(OpCodes.Ldtoken, inject);
    setup.Emit(OpCodes.Call, getFromHandle);
    setup.Emit(OpCodes.Castclass, methodInfo);
    setup.Emit(OpCodes.Stsfld, multiplier);
    setup.Emit(OpCodes.Ret);
  }
}
