# Sustituto (stubs/) del conector de Velberex para SketchUp: no es el conector real, que corre
# dentro de SketchUp y no está en el repositorio. Solo lleva la línea de versión que leen
# ConectorApp.cs y RefrescaConectores.cs; para probar un SketchUp conectado, stubs/Programa3D.
VERSION = "0.1.0"
