# Sustituto (stubs/) del arranque del paquete del conector de Houdini: lo copia PuenteHoudini.cs.
import velberex_connector  # noqa: F401
