# Sustituto (stubs/) del conector de Velberex para Houdini: no es el conector real, que corre
# dentro de Houdini y no está en el repositorio. Solo lleva la línea de versión que leen
# ConectorApp.cs y PuenteHoudini.cs; para probar un Houdini conectado, stubs/Programa3D.
VERSION = "0.1.0"
