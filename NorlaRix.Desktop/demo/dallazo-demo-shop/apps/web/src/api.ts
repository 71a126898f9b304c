import { useAuthStore } from './stores/auth';

async function request(path: string, init: RequestInit = {}) {
  const auth = useAuthStore();
  const response = await fetch(path, {
    ...init,
    headers: { 'Content-Type': 'application/json', Authorization: `Bearer ${auth.token}` },
  });
  if (!response.ok) throw new Error((await response.json()).error);
  return response.status === 204 ? null : response.json();
}

export const listProducts = () => request('/api/products');
export const getProduct = (id: string) => request(`/api/products/${id}`);
export const getCart = () => request('/api/cart');
export const addToCart = (productId: number) => request('/api/cart/items', { method: 'POST', body: JSON.stringify({ productId }) });
export const removeFromCart = (itemId: number) => request(`/api/cart/items/${itemId}`, { method: 'DELETE' });
export const placeOrder = () => request('/api/orders', { method: 'POST' });
export const login = (email: string, password: string) => request('/api/auth/login', { method: 'POST', body: JSON.stringify({ email, password }) });
export const me = () => request('/api/auth/me');
