// Stand-in of the host game's mod loader (SuAPI), not the real one: only what the mod calls.
using System.Reflection.Emit;
using Game;

namespace SuAPI;

public interface IMod
{
    string Name { get; }
    string Version { get; }
    IEnumerable<string> Dependencies { get; }
    bool IsMergeLib { get; }
    bool IsEnabled { get; set; }
    void OnLoad(IModEventBus bus, IModInjector injector);
    void OnUnload();
}

public interface IModInjector
{
}

public enum EventPriority
{
    Low,
    Normal,
    High,
}

public struct InvocationResult
{
}

public interface IModEventBus
{
    UpdateExtensionToken RegisterUpdateExtension<T>(string name, Func<T, UpdateExtension<T>> factory, EventPriority priority);
}

public abstract class UpdateExtension<T>
{
    protected UpdateExtension(T host)
    {
        Host = host;
    }

    public T Host { get; }

    public virtual void AfterUpdate(float dt, InvocationResult result)
    {
    }

    public virtual void Detached()
    {
    }
}

public sealed class UpdateExtensionToken : IDisposable
{
    private Action? _dispose;

    internal UpdateExtensionToken(Action dispose)
    {
        _dispose = dispose;
    }

    public void Dispose()
    {
        _dispose?.Invoke();
        _dispose = null;
    }
}

public delegate ref TField ModFieldRef<TOwner, TField>(TOwner owner);

public static class Program
{
    public static class ModManager
    {
        public static class ModParentField
        {
            /// <summary>Binds a ref to the named private instance field, so writes through it change the field.</summary>
            public static ModFieldRef<TOwner, TField> BindFieldRef<TOwner, TField>(string fieldName)
            {
                var field = typeof(TOwner).GetField(fieldName, System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)
                    ?? throw new MissingFieldException(typeof(TOwner).Name, fieldName);
                var method = new DynamicMethod(fieldName, typeof(TField).MakeByRefType(), [typeof(TOwner)], typeof(TOwner), true);
                ILGenerator il = method.GetILGenerator();
                il.Emit(OpCodes.Ldarg_0);
                il.Emit(OpCodes.Ldflda, field);
                il.Emit(OpCodes.Ret);
                return method.CreateDelegate<ModFieldRef<TOwner, TField>>();
            }
        }
    }
}

/// <summary>
/// The host's bus: after each Update of a component, every extension registered for its type runs
/// AfterUpdate, each made once per component by its factory.
/// </summary>
public sealed class ModEventBus : IModEventBus
{
    private readonly List<Action<Component, float>> _afterUpdates = [];

    public UpdateExtensionToken RegisterUpdateExtension<T>(string name, Func<T, UpdateExtension<T>> factory, EventPriority priority)
    {
        var made = new Dictionary<Component, UpdateExtension<T>>();
        Action<Component, float> afterUpdate = (component, dt) =>
        {
            if (component is not T host)
                return;
            if (!made.TryGetValue(component, out UpdateExtension<T>? extension))
                made[component] = extension = factory(host);
            extension.AfterUpdate(dt, default);
        };
        _afterUpdates.Add(afterUpdate);
        return new UpdateExtensionToken(() =>
        {
            _afterUpdates.Remove(afterUpdate);
            foreach (UpdateExtension<T> extension in made.Values)
                extension.Detached();
        });
    }

    public void Update(Component component, float dt)
    {
        component.Update(dt);
        foreach (Action<Component, float> afterUpdate in _afterUpdates.ToArray())
            afterUpdate(component, dt);
    }
}
