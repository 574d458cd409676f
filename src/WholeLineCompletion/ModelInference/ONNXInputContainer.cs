/*
 * Collects named tensors for one ONNX Runtime call. Each AddInput overload wraps an array as a
 * DenseTensor, one-dimensional for flat input and row-major for jagged or rectangular input, and
 * appends it to InputContainer in call order. ONNXSessionExtension.Run passes that list to
 * InferenceSession.Run.
 */
namespace Microsoft.VisualStudio.IntelliCode.WholeLineCompletion.ModelInference
{
    using Microsoft.ML.OnnxRuntime;
    using Microsoft.ML.OnnxRuntime.Tensors;
    using System.Collections.Generic;

    public class ONNXInputContainer
    {
        public List<NamedOnnxValue> InputContainer { get; private set; }

        public ONNXInputContainer()
        {
            InputContainer = new List<NamedOnnxValue>();
        }

        public void AddInput<T>(string variableName, T[] input)
        {
            // The shape is a single dimension of input.Length.
            DenseTensor<T> inputOnnxValue = new DenseTensor<T>(input, new[] { input.Length });
            InputContainer.Add(NamedOnnxValue.CreateFromTensor(variableName, inputOnnxValue));
        }

        public void AddInput<T>(string variableName, T[][] input)
        {
            // Zero rows throw NotSupportedException, since the row width is read from the first
            // row.
            if (input.Length < 1)
            {
                throw new System.NotSupportedException();
            }

            // Every row is read to this width: a longer row's extra items are dropped and a
            // shorter row throws IndexOutOfRangeException.
            int vectorSize = input[0].Length;

            T[] tmpContainer = new T[input.Length * vectorSize];
            for (int loop = 0; loop < input.Length; ++loop)
            {
                for (int index = 0; index < vectorSize; ++index)
                {
                    // Row-major order: with 2 rows of 3, input[1][2] lands at 1 * 3 + 2 = 5.
                    tmpContainer[loop * vectorSize + index] = input[loop][index];
                }
            }

            DenseTensor<T> inputOnnxValue = new DenseTensor<T>(tmpContainer, new[] { input.Length, input[0].Length });
            InputContainer.Add(NamedOnnxValue.CreateFromTensor(variableName, inputOnnxValue));
        }

        public void AddInput<T>(string variableName, T[,] input)
        {
            // Zero rows throw; zero columns are allowed and give a tensor of shape [rows, 0].
            if (input.GetLength(0) < 1)
            {
                throw new System.NotSupportedException();
            }

            int vectorSize = input.GetLength(1);

            T[] tmpContainer = new T[input.GetLength(0) * vectorSize];
            for (int loop = 0; loop < input.GetLength(0); ++loop)
            {
                for (int index = 0; index < vectorSize; ++index)
                {
                    tmpContainer[loop * vectorSize + index] = input[loop, index];
                }
            }

            DenseTensor<T> inputOnnxValue = new DenseTensor<T>(tmpContainer, new[] { input.GetLength(0), input.GetLength(1) });
            InputContainer.Add(NamedOnnxValue.CreateFromTensor(variableName, inputOnnxValue));
        }
    }
}
