/*
 * Holds a small calculator and five runner tests that check it. Each test fails by throwing from
 * Expect, and a test that returns normally passes.
 */
using System;
using TechTalk.SpecRun.Framework;

namespace Calculator.Specs
{
    public class Calculator
    {
        public int Add(int a, int b)
        {
            return a + b;
        }

        public int Subtract(int a, int b)
        {
            return a - b;
        }

        // Integer division: the "Dividing 7 by 2" test below fails on purpose.
        public decimal Divide(int a, int b)
        {
            return a / b;
        }
    }

    /// <summary>
    /// The runner's example tests: three pass, one fails, one is ignored.
    /// </summary>
    public class CalculatorSpecs
    {
        private readonly Calculator calculator = new Calculator();

        [Test("Adding 2 and 3 gives 5", "fast")]
        public void Add()
        {
            Expect(5, calculator.Add(2, 3));
        }

        [Test("Subtracting 3 from 2 gives -1", "fast")]
        public void Subtract()
        {
            Expect(-1, calculator.Subtract(2, 3));
        }

        [Test("Dividing 8 by 2 gives 4")]
        public void DivideEvenly()
        {
            // Divide(8, 2) computes 4 in integer arithmetic and widens it to 4m, so it equals the
            // expected 4m.
            Expect(4m, calculator.Divide(8, 2));
        }

        [Test("Dividing 7 by 2 gives 3.5")]
        public void DivideWithRemainder()
        {
            // Divide(7, 2) computes 3, widened to 3m, which differs from 3.5m, so Expect throws
            // "Expected 3.5 but was 3.".
            Expect(3.5m, calculator.Divide(7, 2));
        }

        [Test("Dividing by zero", "ignore")]
        public void DivideByZero()
        {
            // Integer division by zero throws DivideByZeroException, so this test fails whenever
            // it runs.
            calculator.Divide(1, 0);
        }

        private static void Expect(object expected, object actual)
        {
            // Equals on the boxed expected value also compares types: an int 4 would not equal a
            // decimal 4, hence the m suffixes above.
            if (!expected.Equals(actual))
                throw new Exception(string.Format("Expected {0} but was {1}.", expected, actual));
        }
    }
}
