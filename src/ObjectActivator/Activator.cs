/*
 * Compiles a delegate that calls a given constructor with arguments taken from an object array by
 * position. Each element is converted to its parameter's type. Repeated creation then avoids
 * reflective constructor calls.
 */
namespace syntax.ObjectFx.ObjectActivator
{
    using System;
    using System.Linq.Expressions;
    using System.Reflection;

    [Obsolete]
    public static class Activator
    {
        /// <summary>
        /// The constructor's declaring type must be assignable to T, or building the lambda throws.
        /// </summary>
        public static ObjectActivator<T> GetActivator<T>(ConstructorInfo constructorInfo)
        {
            Type type = constructorInfo.DeclaringType;
            ParameterInfo[] paramsInfo = constructorInfo.GetParameters();

            //create a single param of type object[]
            ParameterExpression param = Expression.Parameter(typeof(object[]), "args");

            Expression[] argsExp = new Expression[paramsInfo.Length];

            //pick each arg from the params array
            //and create a typed expression of them
            for (int i = 0; i < paramsInfo.Length; i++)
            {
                Expression index = Expression.Constant(i);
                Type paramType = paramsInfo[i].ParameterType;

                // A shorter args array makes the compiled delegate throw IndexOutOfRangeException,
                // while extra elements are ignored.
                Expression paramAccessorExp = Expression.ArrayIndex(param, index);

                // For value-type parameters this unboxes, which needs the exact boxed type: a
                // boxed int passed for a long parameter throws InvalidCastException, and null
                // throws NullReferenceException.
                Expression paramCastExp =
                    Expression.Convert(paramAccessorExp, paramType);

                argsExp[i] = paramCastExp;
            }

            //make a NewExpression that calls the
            //ctor with the args we just created
            NewExpression newExp = Expression.New(constructorInfo, argsExp);

            //create a lambda with the New
            //Expression as body and our param object[] as arg
            LambdaExpression lambda =
                Expression.Lambda(typeof(ObjectActivator<T>), newExp, param);

            //compile it
            ObjectActivator<T> compiled = (ObjectActivator<T>)lambda.Compile();
            return compiled;
        }

        /// <summary>
        /// Covariant, so an activator for a derived type can be used where one for its base type is
        /// expected.
        /// </summary>
        public delegate T ObjectActivator<out T>(params object[] args);
    }
}
