# Sustituto (stubs/) del userSetup.py del conector de Maya: lo copia PuenteMaya.cs.
import velberex_connector  # noqa: F401
