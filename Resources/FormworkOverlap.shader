// Blank placeholder: the engine stand-in draws nothing.
Shader "Brickwork/FormworkOverlap" { SubShader { Pass { } } }
