namespace Quatezo.IO {
    
    
    /// <summary>
    ///   Messages that are not localized.
    /// </summary>
    internal static class StringsNoLoc {
        
        public const string OperationCancelled = "The operation was cancelled.";
        
        public const string UnableToCreateDirectory = "Unable to create directory '{0}'.";
        
        public const string UnableToTransferFile = "Unable to transfer file '{0}'.";
        
        public const string FileAlreadyExists = "File '{0}' already exists.";
        
        public const string LinkFound = "Link '{0}' found.";
        
        public const string RecursiveLinkDetected = "Recursive link or duplicate item '{0}' detected. This might be caused my an incorrect setting in the TransferOptions object, please make sure there is no duplicate item in the list of files to transfer and the buildTree parameter does cause any confliction.";
        
        public const string LinkNotFound = "Link '{0}' not found.";
        
        public const string CustomComparerNull = "CustomCompare mode selected but the custom Comparer is null reference.";
        
        public const string SyncComparerNull = "Comparer in SyncOptions is null reference.";
        
        public const string IllegalPathCharacters = "Illegal characters in path.";
        
        public const string PathCannotBeEmpty = "Path cannot be empty.";
        
        public const string PathCannotBeNull = "Path cannot be null.";
        
        public const string AndConditionRequiresTwoConditions = "An AndSearchCondition requires at least two conditions.";
        
        public const string FileMasksEmpty = "The fileMasks is an empty string, or contains only whitespace.";
        
        public const string FileMasksContainsPath = "The fileMasks contains a path.";
        
        public const string OperationNotSupported = "The '{0}' operation is not supported.";
        
        public const string PropertyNotAvailable = "This '{0}' property is not available for file '{1}' because it does not exist or inaccessible.";
        
        public const string AsyncCallException = "Asynchronous call exception.";
        
        public const string EndCalledMoreThanOnce = "End{0} can only be called once for each asynchronous operation.";
        
        public const string AsyncMethodNotFound = "Unable to asynchronously call non-existant method {0}.";
        
        public const string InvalidAsyncResult = "The IAsyncResult object supplied to End{0} was not returned from the corresponding Begin{0} method on this class.";
        
        public const string FileOrDirectoryNotFound = "File or directory '{0}' not found";
    }
}
