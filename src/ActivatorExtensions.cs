/*
 * Invokes a reflected method that returns a task, awaits it and hands back the task's result as an
 * object.
 */
namespace syntax.ObjectFx
{
    using System.Reflection;
    using System.Threading.Tasks;

    public static class ActivatorExtensions
    {
        public static async Task<object> InvokeAsync(this MethodInfo @this, object target, params object[] parameters)
        {
            var task = (Task) @this.Invoke(target, parameters);
            await task.ConfigureAwait(false);
            // Result is read through reflection because the task's generic type is only known at
            // runtime; a plain Task has no Result and gives null.
            var resultProperty = task.GetType().GetProperty("Result");
            return resultProperty?.GetValue(task);
        }
    }
}
