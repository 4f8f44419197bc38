namespace LorsaLor.Sources;
