using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using Newtonsoft.Json;
using PhonebookServer.Handler;

namespace PhonebookServer.DataAPI.NamedPipesInterface
{
    /// <summary>
    /// Runs the commands of a pipe request on the handlers (SylaraIPPhoneDirectoryHandler,
    /// DirectoryEntryHandler, AccountHandler, Power) and gives the reply text: the first
    /// command's result (a string as it is, a number or bool as text ("True"/"False"), anything
    /// else as JSON); "True" for a method without result; "False" for an unknown class or
    /// method, unusable arguments, a failure, or a null result.
    /// </summary>
    public class CmdRelayer
    {
        public const string FAILED = "False";
        public const string DONE = "True";

        public static string CmdReceive(string message)
        {
            CmdList cmdList;
            try
            {
                cmdList = CmdList.Read(message);
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine("PhonebookServer: unreadable command list: " + ex.Message);
                return FAILED;
            }
            if (cmdList == null)
                return FAILED;

            string reply = null;
            foreach (Cmd item in cmdList)
            {
                if (item.ClassName == null || item.MethodName == null)
                    continue;
                string ret = Execute(item);
                if (reply == null) reply = ret;
            }
            return reply ?? FAILED;
        }

        private static string Execute(Cmd item)
        {
            object obj = null;
            switch (item.ClassName)
            {
                case "SylaraIPPhoneDirectoryHandler":
                    obj = new SylaraIPPhoneDirectoryHandler();
                    break;
                case "DirectoryEntryHandler":
                    obj = new DirectoryEntryHandler();
                    break;
                case "AccountHandler":
                    obj = new AccountHandler();
                    break;
                case "Power":
                    obj = new Power();
                    break;
            }
            if (obj == null)
                return FAILED;

            List<object> args = item.Params ?? new List<object>();
            MethodInfo method = FindMethod(obj.GetType(), item.MethodName, args);
            if (method == null)
                return FAILED;
            object[] param = ToParameters(method, args);
            if (param == null)
                return FAILED;
            object ret;
            try
            {
                ret = method.Invoke(obj, param);
            }
            catch (TargetInvocationException ex)
            {
                Console.Error.WriteLine("PhonebookServer: " + item.ClassName + "." + item.MethodName + ": "
                    + (ex.InnerException ?? ex).Message);
                return FAILED;
            }
            if (method.ReturnType == typeof(void))
                return DONE;
            if (ret == null)
                return FAILED;
            if (ret is string || ret.GetType().IsPrimitive)
                return ret.ToString();
            return JsonConvert.SerializeObject(ret);
        }

        /// <summary>
        /// The public instance method of that name taking the arguments: as many parameters as
        /// arguments, or one list parameter receiving them all.
        /// </summary>
        private static MethodInfo FindMethod(Type type, string name, List<object> args)
        {
            MethodInfo single = null;
            foreach (MethodInfo m in type.GetMethods(BindingFlags.Public | BindingFlags.Instance))
            {
                if (m.Name != name)
                    continue;
                ParameterInfo[] ps = m.GetParameters();
                if (TakesAllArguments(ps, args))
                    single = m;
                else if (ps.Length == args.Count)
                    return m;
            }
            return single;
        }

        private static object[] ToParameters(MethodInfo method, List<object> args)
        {
            ParameterInfo[] ps = method.GetParameters();
            if (TakesAllArguments(ps, args))
                return new object[] { Convert(args, ps[0].ParameterType) };
            object[] param = new object[ps.Length];
            for (int i = 0; i < ps.Length; i++)
            {
                param[i] = Convert(args[i], ps[i].ParameterType);
                if (param[i] == null && args[i] != null)
                    return null;
            }
            return param;
        }

        /// <summary>
        /// Whether the one list parameter receives all the arguments: the method takes a single
        /// list, and the arguments are not already that one list.
        /// </summary>
        private static bool TakesAllArguments(ParameterInfo[] ps, List<object> args)
        {
            return ps.Length == 1 && IsList(ps[0].ParameterType) && !(args.Count == 1 && args[0] is IList);
        }

        private static bool IsList(Type type)
        {
            return type.IsGenericType && typeof(IList).IsAssignableFrom(type);
        }

        private static object Convert(object value, Type type)
        {
            if (value == null || type.IsInstanceOfType(value))
                return value;
            try
            {
                if (IsList(type) && value is IEnumerable)
                {
                    IList list = (IList)Activator.CreateInstance(type);
                    Type itemType = type.GetGenericArguments()[0];
                    foreach (object x in (IEnumerable)value)
                        list.Add(Convert(x, itemType));
                    return list;
                }
                return System.Convert.ChangeType(value, type, System.Globalization.CultureInfo.InvariantCulture);
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
