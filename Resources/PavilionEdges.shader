// Blank placeholder: the engine stand-in draws nothing.
Shader "Brickwork/PavilionEdges" { SubShader { Pass { } } }
