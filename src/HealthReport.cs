/*
 * Plain data holders for a health check: a result with score, grade and advice strings, and to-do
 * items carrying text, hover detail and weight.
 */
using System.Collections.Generic;

namespace PcCleaner
{
    sealed class HealthTodo
    {
        internal string Text;
        internal string Detail;   // 鼠标停上去时显示在状态栏，说清楚「这条检查在看什么」
        internal int Weight;
    }

    sealed class HealthResult
    {
        internal int Score;
        internal string Grade;
        internal List<HealthTodo> Todos = new List<HealthTodo>();
        internal List<string> Advice = new List<string>();
    }
}
