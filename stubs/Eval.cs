// Stand-in for the outside expression evaluator that KernelDesigner uses, which can't be had
// here. Only the members the designer calls; parsing and arithmetic are handed on to NCalc
// (NuGet NCalcSync), whose parameter and function events are forwarded to ProcessSymbol and
// ProcessFunction.
using System;
using System.Collections.Generic;
using NCalc;

public enum SymbolStatus
{
    OK,
    UndefinedSymbol
}

public enum FunctionStatus
{
    OK,
    WrongParameterCount,
    UndefinedFunction
}

public class SymbolEventArgs : EventArgs
{
    public string Name;
    public double Result;
    public SymbolStatus Status = SymbolStatus.OK;
}

public class FunctionEventArgs : EventArgs
{
    public string Name;
    public List<double> Parameters = new List<double>();
    public double Result;
    public FunctionStatus Status = FunctionStatus.OK;
}

public class Eval
{
    public delegate void ProcessSymbolHandler(object sender, SymbolEventArgs e);
    public delegate void ProcessFunctionHandler(object sender, FunctionEventArgs e);

    public event ProcessSymbolHandler ProcessSymbol;
    public event ProcessFunctionHandler ProcessFunction;

    /// <summary>
    /// Evaluates the expression; an undefined name, a wrong parameter count or bad syntax throws.
    /// </summary>
    public double Execute(string expression)
    {
        return Evaluate(new Expression(expression));
    }

    private double Evaluate(Expression expr)
    {
        expr.EvaluateParameter += (name, args) =>
        {
            SymbolEventArgs symbol = new SymbolEventArgs { Name = name };
            if (ProcessSymbol != null)
                ProcessSymbol(this, symbol);
            if (ProcessSymbol == null || symbol.Status != SymbolStatus.OK)
                throw new ArgumentException("Undefined symbol: " + name);
            args.Result = symbol.Result;
        };
        expr.EvaluateFunction += (name, args) =>
        {
            FunctionEventArgs function = new FunctionEventArgs { Name = name };
            for (int i = 0; i < args.Parameters.Count; i++)
                function.Parameters.Add(Evaluate(new Expression(args.Parameters[i])));
            if (ProcessFunction != null)
                ProcessFunction(this, function);
            if (ProcessFunction == null || function.Status != FunctionStatus.OK)
                throw new ArgumentException(function.Status + ": " + name);
            args.Result = function.Result;
        };
        return Convert.ToDouble(expr.Evaluate());
    }
}
