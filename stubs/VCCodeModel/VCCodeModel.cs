namespace Microsoft.VisualStudio.VCCodeModel { }
