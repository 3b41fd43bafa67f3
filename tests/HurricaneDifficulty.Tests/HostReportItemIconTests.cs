/*
 * Tests run the plugin's IL manipulators for two item-icon methods on small methods built with
 * Mono.Cecil in the IL shape those manipulators look for. Each patched method is then written to
 * memory, loaded as an assembly and called by reflection. The manipulators come from the static
 * fields behind the IL.RoR2.UI.ItemIcon events after PluginHost.Load, so they are the ones the
 * plugin subscribed. The checks cover the profile lookup with and without a HUD, a null profile
 * read as no inspect, and the error raised when the expected call is absent.
 */
using System;
using System.IO;
using System.Reflection;
using MethodAttributes = Mono.Cecil.MethodAttributes;
using TypeAttributes = Mono.Cecil.TypeAttributes;
using Mono.Cecil;
using Mono.Cecil.Cil;
using MonoMod.Cil;
using RoR2;
using RoR2.UI;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace HurricaneDifficulty.Tests;

public class HostReportItemIconTests
{
    /// <summary>The manipulator the plugin keeps on the game's IL event of that name.</summary>
    private static ILContext.Manipulator Kept(string method)
    {
        PluginHost.Load();
        // Reads the event's backing field by name and casts its value to a single manipulator.
        return (ILContext.Manipulator)typeof(IL.RoR2.UI.ItemIcon).GetField(method, BindingFlags.Static | BindingFlags.NonPublic).GetValue(null);
    }

    /// <summary>
    /// A method shaped like the game's item-icon code at the patched place: (A) the HUD's viewer's
    /// profile, UserProfile Profile(HUD); (B) the profile's inspect preference, bool Inspect(UserProfile).
    /// The manipulator runs on it, then the patched method is loaded so it can be called.
    /// </summary>
    private static MethodInfo Patched(string name, ILContext.Manipulator manipulator, bool nativeShape = true)
    {
        // A new GUID in the assembly name for every call keeps each loaded assembly distinct from
        // the earlier ones.
        var assembly = AssemblyDefinition.CreateAssembly(new AssemblyNameDefinition("ItemIcon" + Guid.NewGuid().ToString("N"), new Version(1, 0)), "ItemIcon", ModuleKind.Dll);
        ModuleDefinition module = assembly.MainModule;
        var type = new TypeDefinition("Game", "ItemIcon", TypeAttributes.Public | TypeAttributes.Abstract | TypeAttributes.Sealed, module.TypeSystem.Object);
        module.Types.Add(type);
        bool profile = name == "Profile";
        var method = new MethodDefinition(name, MethodAttributes.Public | MethodAttributes.Static,
            profile ? module.ImportReference(typeof(UserProfile)) : module.TypeSystem.Boolean);
        // Profile takes a HUD and returns a UserProfile; Inspect takes a UserProfile and returns a
        // bool.
        method.Parameters.Add(new ParameterDefinition(module.ImportReference(profile ? typeof(HUD) : typeof(UserProfile))));
        type.Methods.Add(method);
        ILProcessor il = method.Body.GetILProcessor();
        il.Emit(OpCodes.Ldarg_0);
        if (profile)
        {
            il.Emit(OpCodes.Callvirt, module.ImportReference(typeof(HUD).GetProperty("localUserViewer").GetMethod));
            // The game's LocalUser.userProfile getter; the patch removes this call with the one before.
            if (nativeShape) il.Emit(OpCodes.Callvirt, new MethodReference("get_userProfile", module.ImportReference(typeof(UserProfile)), module.ImportReference(typeof(LocalUser))) { HasThis = true });
        }
        else il.Emit(OpCodes.Ldfld, module.ImportReference(typeof(UserProfile).GetField("useInspectFeature")));
        il.Emit(OpCodes.Ret);
        // The manipulator runs on the method before it is written out; if it throws, the exception
        // reaches the caller, as ProfilePatchRefusesACodeShapeItDoesNotKnow expects.
        new ILContext(method).Invoke(manipulator);
        var image = new MemoryStream();
        assembly.Write(image);
        // The patched method is loaded from bytes in memory and found again by its type and method
        // name.
        return Assembly.Load(image.ToArray()).GetType("Game.ItemIcon").GetMethod(name);
    }

    [Fact]
    public void ReportIconsFindTheMenuProfileWithoutAHudAndReadAMissingProfileAsNoInspect()
    {
        MethodInfo profileOf = Patched("Profile", Kept("Awake"));
        var menuUser = new LocalUser { userProfile = new UserProfile() };
        LocalUserManager.AddUser(menuUser);
        var hudObject = new GameObject("HUD");
        try
        {
            // With a null HUD, the patched lookup returns the profile of the LocalUser added to
            // LocalUserManager.
            Assert.Same(menuUser.userProfile, profileOf.Invoke(null, new object[] { null }));
            var viewer = new LocalUser { userProfile = new UserProfile() };
            HUD hud = hudObject.AddComponent<HUD>();
            hud.localUserViewer = viewer;
            // With a HUD, the patched lookup returns the profile of the HUD's localUserViewer
            // instead.
            Assert.Same(viewer.userProfile, profileOf.Invoke(null, new object[] { hud }));
        }
        finally
        {
            LocalUserManager.RemoveUser(menuUser);
            Object.Destroy(hudObject);
        }

        MethodInfo inspect = Patched("Inspect", Kept("ItemClicked"));
        // A null profile reads as false where unpatched code would read a field of null; non-null
        // profiles return their own flag.
        Assert.False((bool)inspect.Invoke(null, new object[] { null }));
        Assert.True((bool)inspect.Invoke(null, new object[] { new UserProfile { useInspectFeature = true } }));
        Assert.False((bool)inspect.Invoke(null, new object[] { new UserProfile { useInspectFeature = false } }));
    }

    [Fact]
    public void ProfilePatchRefusesACodeShapeItDoesNotKnow()
    {
        // Without the get_userProfile call the manipulator cannot find its target and throws with
        // this exact message.
        var error = Assert.Throws<InvalidOperationException>(() => Patched("Profile", Kept("Awake"), nativeShape: false));
        Assert.Equal("Report icons: native HUD profile lookup not found.", error.Message);
    }
}
