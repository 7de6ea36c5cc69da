Version=1.0
Flow1.Image Source1
