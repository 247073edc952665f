namespace Quatezo.IO
{
    /// <summary>
    /// Classe base de comparadores de arquivo
    /// </summary>
    public abstract class FileComparer
    {
        /// <summary>
        /// Compara duas instâncias de objetos IFileInfo
        /// </summary>
        /// <param name="x">Instância de arquivo ou diretório do sistema de arquivo</param>
        /// <param name="y">Instância de arquivo ou diretório do sistema de arquivo</param>
        /// <returns>Resultado da comparação entre os arquivos</returns>
        public abstract FileComparisonResult Compare(IFileInfo x, IFileInfo y);

        #region Operators

        /// <summary>
        /// Executa o produto lógico (E) entre dois objetos do tipo FileComparer
        /// </summary>
        /// <param name="leftOperand">Operando da esquerda</param>
        /// <param name="rightOperand">Operando da direita</param>
        /// <returns>Retorna o produto lógico dos operandos</returns>
        public static FileComparer operator +(FileComparer leftOperand, FileComparer rightOperand)
        {
            // Same as operator &, so a + b and a & b build equal AND comparers over exactly two
            // operands.
            return new AndFileComparer(new[] { leftOperand, rightOperand });
        }

        /// <summary>
        /// Combining three comparers as a &amp; b &amp; c nests them, giving And(And(a, b), c)
        /// rather than one three-operand comparer.
        /// </summary>
        public static FileComparer operator &(FileComparer leftOperand, FileComparer rightOperand)
        {
            return new AndFileComparer(new[] { leftOperand, rightOperand });
        }

        /// <summary>
        /// Executa a soma lógica (OU) entre dois objetos do tipo FileComparer
        /// </summary>
        /// <param name="leftOperand">Operando da esquerda</param>
        /// <param name="rightOperand">Operando da direita</param>
        /// <returns>Retorna a soma lógica dos operandos</returns>
        public static FileComparer operator |(FileComparer leftOperand, FileComparer rightOperand)
        {
            // Wraps the two operands in an OR comparer; a | b | c likewise nests as Or(Or(a, b),
            // c).
            return new OrFileComparer(new[] { leftOperand, rightOperand });
        }

        #endregion

        /// <summary>
        /// Yields a comparer wrapping the given one; !!a produces two nested wrappers rather than
        /// returning a itself.
        /// </summary>
        public static FileComparer operator !(FileComparer fileComparer)
        {
            return new NotFileComparer(fileComparer);
        }
    }
}
