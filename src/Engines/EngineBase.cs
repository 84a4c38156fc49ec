using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using ProgramMain;

namespace BLL.Engines
{
    /// <summary>
    /// What an engine reports while it works: the step, between the engine's start and end
    /// steps, and the text logged.
    /// </summary>
    public class BuildProgress
    {
        public int Step { get; set; }
        public string Message { get; set; }
    }

    /// <summary>
    /// Logging for the engines: each line goes to Program.Log and, when a progress is given, is
    /// reported there as the next step, up to the end step.
    /// </summary>
    public class EngineBase
    {
        private readonly IProgress<BuildProgress> m_progress;
        private readonly int m_endStep;
        private int m_step;

        public EngineBase()
        {
        }

        public EngineBase(IProgress<BuildProgress> progress, int startStep, int endStep)
        {
            m_progress = progress;
            m_step = startStep;
            m_endStep = endStep;
        }

        protected void Log(Exception ex)
        {
            Program.Log(ex);
            Report(ex.Message);
        }

        protected void Log(string text, bool isError)
        {
            Log(DateTime.Now, text, isError, false);
        }

        protected void Log(DateTime time, string text, bool isError, bool isWarning)
        {
            string line = (isError ? "error: " : isWarning ? "warning: " : "") + text;
            Program.Log(line);
            Report(time.ToString("HH:mm:ss") + " " + line);
        }

        protected string _T(string text)
        {
            return Utils._T(text, "");
        }

        private void Report(string text)
        {
            if (m_progress == null)
                return;
            m_progress.Report(new BuildProgress { Step = m_step, Message = text });
            if (m_step < m_endStep)
                m_step++;
        }
    }

    /// <summary>
    /// The public face of a native code engine; NativeCodeEngineBase holds the same steps.
    /// </summary>
    public interface iNativeCodeEngineBase
    {
        string TargetLanguage { get; }
        string GetCode(Hashtable itlTable);
        void GetHeader(StringBuilder mqlCode);
        void GetIncludes(StringBuilder mqlCode);
        void GetDLLs(StringBuilder mqlCode);
        void GetDefines(StringBuilder mqlCode);
        void GetInputs(StringBuilder mqlCode);
        void GetVariables(StringBuilder mqlCode);
        void GetFunctions(StringBuilder mqlCode);
        void GetManagers(List<object> list);
    }
}

namespace ExtensionInterfaces
{
    /// <summary>
    /// The MQL5 an element contributes: its call in the flow, and its declaration, prototype and
    /// code at file level.
    /// </summary>
    public interface INativeCode
    {
        string Call { get; }
        List<UxDto.uxDtoElement> Dependencies { get; }
        string Declaration { get; }
        string Prototype { get; }
        string Code { get; }
    }
}
