/*
 * Runs an InferenceSession on the inputs collected in an ONNXInputContainer, writing any exception
 * to the console before rethrowing it unchanged.
 */
namespace Microsoft.VisualStudio.IntelliCode.WholeLineCompletion.ModelInference
{
    using Microsoft.ML.OnnxRuntime;

    public static class ONNXSessionExtension
    {
        public static IDisposableReadOnlyCollection<DisposableNamedOnnxValue> Run(this InferenceSession session, ONNXInputContainer container)
        {
            try
            {
                return session.Run(container.InputContainer);
            }
            catch (System.Exception e)
            {
                System.Console.WriteLine(e.ToString());
                throw;
            }
        }
    }
}
