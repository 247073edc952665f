using System;
using System.Reflection;

/// <summary>
/// Checks that every public MethodInfo field of a type was resolved, and returns one failure line
/// per null field.
/// </summary>
internal class MethodsValidator
{
    /// <summary>
    /// Static fields only: GetValue(null) throws for an instance field of type MethodInfo. An empty
    /// string means no field failed.
    /// </summary>
    public static string Validate(Type type)
    {
        var result = string.Empty;

        // Obtém todos os campos do tipo passado como parâmetro
        var fieldInfos = type.GetFields();

        // Variáveis auxiliares
        int index = 0;
        MethodInfo method;

        // Itera a lista de campos
        foreach (var fieldInfo in fieldInfos)
        {
            // Verifica se é um campo do tipo 'MethodInfo' caso positivo, ou seja, um método...
            if (fieldInfo.FieldType.Equals(typeof(MethodInfo)))
            {
                // ... verifica se o método informado pode ser convertido para um tipo 'MethodInfo'
                method = fieldInfo.GetValue(null) as MethodInfo;
                // Index counts only MethodInfo fields, so a failure at Index 2 is the third such
                // field, not the third field overall.
                if (method == null)
                {
                    // Caso não possa ser convertido cria uma mensagem de erro
                    result +=
                        string.Format("Index: {0}, Name: {1} failed; \r\n", index, fieldInfo.Name);
                }

                // Incrementa o índice auxiliar para cálculo do índice do método caso haja erro
                index++;
            }
        }

        // Retorna as mensagens de erro ou uma string vazia caso todos os campos 'MethodInfo' tenham sido obtidos corretamente
        return result;
    }
}
