/*
 * Wraps a LambdaExpression with its compiled delegate and runs it with positional arguments or
 * with name-matched Parameter objects. Named calls are turned into positional arguments, and each
 * call goes through DynamicInvoke. Errors raised inside the lambda are unwrapped from
 * TargetInvocationException, with their stack trace kept, so callers see the lambda's own
 * exception.
 */
using System;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;

namespace DynamicsExpressionFields.Script
{
    public class Lambda
    {
        private readonly LambdaExpression _lambdaExpression;
        private readonly Delegate _delegate;

        public Lambda(LambdaExpression lambdaExpression)
        {
            if (lambdaExpression == null)
            {
                throw new ArgumentNullException("lambdaExpression");
            }
            _lambdaExpression = lambdaExpression;
            // Compiled once here, so every Invoke reuses the same delegate.
            _delegate = _lambdaExpression.Compile();
        }

        public LambdaExpression LambdaExpression
        {
            get { return _lambdaExpression; }
        }

        public Type ReturnType
        {
            get { return _lambdaExpression.ReturnType; }
        }

        public Parameter[] Parameters
        {
            // A new array is built on each read, and each entry carries only a name and type, with
            // a null Value.
            get
            {
                return
                    _lambdaExpression.Parameters.Select(p => new Parameter(p.Name, p.Type))
                                     .ToArray();
            }
        }

        public object Invoke()
        {
            return Invoke(new object[0]);
        }

        public object Invoke(params Parameter[] parameters)
        {
            // Orders values by the lambda's own parameter order: for lambda (x, y) with Parameters
            // y=2, x=1, args become [1, 2]. Names that match nothing are dropped, so a missing
            // name yields too few arguments and the call fails.
            object[] args = _lambdaExpression.Parameters.Join(
                    parameters,
                    dp => dp.Name,
                    rp => rp.Name,
                    (dp, rp) => rp.Value).ToArray();

            return Invoke(args);
        }

        public object Invoke(params object[] args)
        {
            if (args == null)
                throw new ArgumentNullException("args");

            try
            {
                return _delegate.DynamicInvoke(args);
            }
            catch (TargetInvocationException ex)
            {
                // Rethrows the lambda's own exception after preserving its trace, rather than the
                // reflection wrapper.
                if (ex.InnerException != null)
                {
                    ex.InnerException.PreserveStackTrace();
                    throw ex.InnerException;
                }
                throw;
            }
        }


        public override string ToString()
        {
            return _lambdaExpression.ToString();
        }
    }
}
